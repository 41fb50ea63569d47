/*
 * Reads and changes Task Scheduler tasks through late-bound COM calls on the Schedule.Service
 * object. GetLogonTasks connects, then Walk recurses from the root folder and passes each task to
 * Read, which keeps only tasks that have a logon trigger and an executable action. Read failures
 * are logged per task or per folder, so the caller gets whatever could be read. SetEnabled and
 * Delete each open their own connection and turn access-denied errors into
 * UnauthorizedAccessException, letting other errors through.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PcCleaner.Core.Startup;

/// <summary>Schemalagda uppgifter som startar vid inloggning.</summary>
public static class ScheduledTasks
{
    /// <summary>
    /// Passed to GetTasks so that hidden tasks are listed too.
    /// </summary>
    private const int TaskEnumHidden = 1;
    private const int TriggerLogon = 9;
    private const int ActionExec = 0;

    public static IReadOnlyList<LogonTask> GetLogonTasks()
    {
        var list = new List<LogonTask>();

        try
        {
            dynamic service = CreateService();
            dynamic folder = service.GetFolder(@"\");

            Walk(folder, list);
        }
        catch (Exception ex)
        {
            Log.Warning($"Schemalagda uppgifter kunde inte läsas: {ex.Message}");
        }

        return list;
    }

    public static void SetEnabled(string taskPath, bool enabled)
    {
        try
        {
            dynamic service = CreateService();
            // GetTask takes the full path relative to the root folder, so unlike Delete no folder
            // split is needed here.
            dynamic task = service.GetFolder(@"\").GetTask(taskPath);
            task.Enabled = enabled;
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            throw new UnauthorizedAccessException(ex.Message, ex);
        }
    }

    public static void Delete(string taskPath)
    {
        // Splits the path at its last backslash: \Foo\Bar gives folder \Foo and name Bar, while
        // \Bar (index 0) and a path with no backslash (index -1) both use the root folder.
        int i = taskPath.LastIndexOf('\\');
        string folder = i <= 0 ? @"\" : taskPath[..i];
        string name = taskPath[(i + 1)..];

        try
        {
            dynamic service = CreateService();
            service.GetFolder(folder).DeleteTask(name, 0);
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            throw new UnauthorizedAccessException(ex.Message, ex);
        }
    }

    private static object CreateService()
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Schemaläggaren finns inte."))!;
        // Connect with no arguments connects to the local machine as the current user.
        service.Connect();

        return service;
    }

    private static void Walk(object folderObject, List<LogonTask> list)
    {
        dynamic folder = folderObject;
        string path = folder.Path;

        // The check returns before both the task loop and the subfolder loop, so the whole subtree
        // is skipped. Any folder whose path merely begins with this text matches too.
        if (path.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            dynamic tasks = folder.GetTasks(TaskEnumHidden);

            // These COM collections are indexed from 1 to Count inclusive.
            for (int i = 1; i <= tasks.Count; i++)
            {
                try
                {
                    // Each task has its own try, so one unreadable task doesn't stop the rest of
                    // the folder.
                    if (Read(tasks.Item(i)) is { } task)
                    {
                        list.Add(task);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"En schemalagd uppgift i {path} kunde inte läsas: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Uppgifterna i {path} kunde inte läsas: {ex.Message}");
        }

        try
        {
            dynamic folders = folder.GetFolders(0);

            for (int i = 1; i <= folders.Count; i++)
            {
                Walk(folders.Item(i), list);
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Undermapparna i {path} kunde inte läsas: {ex.Message}");
        }
    }

    private static LogonTask? Read(object taskObject)
    {
        dynamic task = taskObject;
        dynamic definition = task.Definition;

        bool logonTrigger = false;
        dynamic triggers = definition.Triggers;

        // Only the trigger type is compared, so a single logon trigger qualifies the task whatever
        // its other triggers are.
        for (int i = 1; i <= triggers.Count; i++)
        {
            if ((int)triggers.Item(i).Type == TriggerLogon)
            {
                logonTrigger = true;
                break;
            }
        }

        if (!logonTrigger)
        {
            return null;
        }

        // Visar uppgiftens första körbara åtgärd.
        string command = "";
        string? executable = null;
        dynamic actions = definition.Actions;

        for (int i = 1; i <= actions.Count; i++)
        {
            dynamic action = actions.Item(i);

            if ((int)action.Type == ActionExec)
            {
                string program = action.Path ?? "";
                string argument = action.Arguments ?? "";
                executable = Environment.ExpandEnvironmentVariables(program.Trim().Trim('"'));
                // An unquoted path containing a space is wrapped in quotes: C:\Program
                // Files\app.exe with -a gives "C:\Program Files\app.exe" -a. The trailing space
                // left by empty arguments is removed by Trim in the return.
                command = program.Contains(' ') && !program.StartsWith('"')
                    ? $"\"{program}\" {argument}"
                    : $"{program} {argument}";
                break;
            }
        }

        // The command is empty when no exec action was found, so tasks with only other action
        // types are dropped.
        if (command.Length == 0)
        {
            return null;
        }

        string name = task.Name;
        string folder = task.Path;
        bool enabled = task.Enabled;

        return new LogonTask(name, folder, enabled, command.Trim(), executable);
    }

    private static bool IsAccessDenied(Exception ex)
    {
        return ex is UnauthorizedAccessException || ex is COMException { HResult: unchecked((int)0x80070005) };
    }

    /// <summary>Om en fullständig sökväg pekar på en fil som inte finns.</summary>
    public static bool IsMissing(string? file)
    {
        // Null and relative paths return false, so only a fully qualified path to a file that
        // doesn't exist reports missing.
        return file is not null && Path.IsPathFullyQualified(file) && !File.Exists(file);
    }
}
