/*
 * Stand-in for Windows' kernel32.dll under Mono on Linux, for machines without Windows. It holds
 * only the entry points that CaptureProcess and PacketPipe declare, and hands each on to Mono's own
 * pipe, process and handle code through Mono's embedding API, so that FileStream, SafeFileHandle
 * and Process work on what it returns. It is not linked to libmono: the running mono supplies
 * those symbols.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>

typedef struct { int size; void *reserved, *desktop, *title; int x, y, x_size, y_size, x_count, y_count, fill, flags; short show_window, reserved_size; void *reserved_ptr, *input, *output, *error; } Startup;
typedef struct { void *process, *thread; int process_id, thread_id; } ProcessInfo;
/* The layout of System.Diagnostics.Process.ProcInfo in Mono's System.dll. */
typedef struct { void *process_handle; int pid; void *environment, *user_name, *domain, *password; MonoBoolean load_user_profile; } MonoProcInfo;

/* The process that AttachConsole named, whether this process ignores Ctrl+C, and the children that
 * started while it did: as on Windows, they inherit that and ignore Ctrl+C too. */
static int attached, ignoring, deaf[256], deaf_count;

/* Runs a method of Mono's own classes; NULL when it threw. */
static MonoObject *invoke(MonoImage *image, const char *space, const char *type, const char *method, int count, void *target, void **args) {
    MonoObject *error = NULL;
    MonoObject *result = mono_runtime_invoke(mono_class_get_method_from_name(mono_class_from_name(image, space, type), method, count), target, args, &error);
    return error ? NULL : result;
}

static int succeeded(MonoObject *result) { return result && *(MonoBoolean *)mono_object_unbox(result); }

static MonoString *text(const mono_unichar2 *value) {
    int length = 0;
    if (!value) return NULL;
    while (value[length]) length++;
    return mono_string_new_utf16(mono_domain_get(), value, length);
}

static void set(MonoObject *info, const char *property, void *value) {
    void *args[] = { value };
    invoke(mono_image_loaded("System"), "System.Diagnostics", "ProcessStartInfo", property, 1, info, args);
}

int CreatePipe(void **reader, void **writer, void *attributes, int size) {
    int error = 0;
    void *args[] = { reader, writer, &error };
    if (succeeded(invoke(mono_get_corlib(), "System.IO", "MonoIO", "CreatePipe", 3, NULL, args))) return 1;
    errno = error;
    return 0;
}

/* Mono's handles for pipes and files are file descriptors. */
int SetHandleInformation(void *handle, unsigned mask, unsigned flags) {
    return !(mask & 1) || fcntl((int)(long)handle, F_SETFD, (flags & 1) ? 0 : FD_CLOEXEC) == 0;
}

int CreateProcess(const mono_unichar2 *application, mono_unichar2 *command, void *process_attributes, void *thread_attributes, int inherit, int flags, void *environment, const mono_unichar2 *directory, Startup *startup, ProcessInfo *process) {
    MonoImage *system = mono_image_loaded("System");
    MonoObject *info = mono_object_new(mono_domain_get(), mono_class_from_name(system, "System.Diagnostics", "ProcessStartInfo"));
    MonoBoolean shell = 0;
    MonoProcInfo child;
    /* Without STARTF_USESTDHANDLES the child gets this process's console, descriptors 0 to 2. */
    int redirect = (startup->flags & 0x100) != 0;
    void *input = redirect ? startup->input : (void *)0, *output = redirect ? startup->output : (void *)1, *error = redirect ? startup->error : (void *)2;
    void *args[] = { info, &input, &output, &error, &child };
    /* The command line is the quoted application, then its arguments. */
    const mono_unichar2 *arguments = command;
    if (*arguments == '"') for (arguments++; *arguments && *arguments++ != '"'; );
    while (*arguments == ' ') arguments++;
    memset(&child, 0, sizeof child);
    mono_runtime_object_init(info);
    set(info, "set_FileName", text(application));
    set(info, "set_Arguments", text(arguments));
    set(info, "set_WorkingDirectory", text(directory));
    set(info, "set_UseShellExecute", &shell);
    if (!succeeded(invoke(system, "System.Diagnostics", "Process", "CreateProcess_internal", 5, NULL, args))) {
        /* Mono returns the error code negated in pid. */
        errno = -child.pid;
        return 0;
    }
    if (ignoring && deaf_count < 256) deaf[deaf_count++] = child.pid;
    process->process = child.process_handle;
    process->thread = NULL;
    process->process_id = child.pid;
    process->thread_id = 0;
    return 1;
}

int CloseHandle(void *handle) {
    void *args[] = { &handle };
    if (!handle) return 0;
    invoke(mono_get_corlib(), "System.Threading", "NativeEventCalls", "CloseEvent_internal", 1, NULL, args);
    return 1;
}

int AttachConsole(int process) { attached = process; return 1; }

int FreeConsole(void) { attached = 0; return 1; }

/* Ctrl+C reaches the attached process alone, so only the null handler's ignore setting matters. */
int SetConsoleCtrlHandler(void *handler, int add) { if (!handler) ignoring = add; return 1; }

/* Mono keeps its children in this process's group, so the signal goes to the attached process,
 * unless that one ignores it. */
int GenerateConsoleCtrlEvent(unsigned signal, unsigned group) {
    int i;
    for (i = 0; i < deaf_count; i++) if (deaf[i] == attached) return 1;
    return attached && kill(attached, SIGINT) == 0;
}
