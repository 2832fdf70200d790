/* Stand-in for the Windows loader and kernel32's job objects, so that CodexShellLauncher.exe runs
   on Mono as a native program of its own: this host loads CodexShellLauncher.exe from its own folder
   and runs its Main. Mono's config maps kernel32.dll to the running program, so the launcher's
   job-object imports land on the functions below. They only hand out and check job handles: unlike
   Windows, nothing here kills the engine when the launcher closes. */
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

struct job { struct job *next; };
static struct job *jobs;

static struct job **find_job(void *handle)
{
    struct job **link = &jobs;
    while (*link != NULL && *link != handle) link = &(*link)->next;
    return link;
}

void *CreateJobObject(void *security, const void *name)
{
    struct job *job = calloc(1, sizeof *job);
    if (job == NULL) return NULL;
    job->next = jobs;
    jobs = job;
    return job;
}

int SetInformationJobObject(void *job, int kind, void *value, unsigned length)
{
    return *find_job(job) != NULL;
}

int AssignProcessToJobObject(void *job, void *process)
{
    return *find_job(job) != NULL;
}

int CloseHandle(void *handle)
{
    struct job **link = find_job(handle);
    struct job *job = *link;
    if (job == NULL) return 0;
    *link = job->next;
    free(job);
    return 1;
}

int main(int argc, char *argv[])
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - sizeof "CodexShellLauncher.exe");
    if (length <= 0) return 78;
    path[length] = '\0';
    strcpy(strrchr(path, '/') + 1, "CodexShellLauncher.exe");
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(path);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, path);
    if (assembly == NULL) return 78;
    argv[0] = path;
    return mono_jit_exec(domain, assembly, argc, argv);
}
