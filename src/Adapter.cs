/*
 * One capture device as dumpcap -D lists it. Id is the device name that dumpcap's -i takes, and
 * ToString gives the name, which is the text the connection box shows and FindStringExact compares.
 */
internal sealed class Adapter {
    internal readonly string Id;
    private readonly string name;

    internal Adapter(string id, string name) {Id=id;this.name=name;}

    public override string ToString() {return name;}
}
