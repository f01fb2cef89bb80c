// Stand-in for the Keysight library Agilent.SA.Utils (Program Files look-up, single-instance check, enum gui names).
// A small working replacement, not the maker's code.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Agilent.SA.Utils
{
    #region UserUtil

    /// <summary>
    /// Finds folders and files under Program Files.
    /// </summary>
    public static class UserUtil
    {
        /// <summary>Full path of the folder relPath under %ProgramFiles% or %ProgramFiles(x86)%, else null.</summary>
        public static string FindFolderInProgramFiles(string relPath)
        {
            return FindInProgramFiles(relPath, Directory.Exists);
        }

        /// <summary>Full path of the file relPath under %ProgramFiles% or %ProgramFiles(x86)%, else null.</summary>
        public static string FindFileInProgramFiles(string relPath)
        {
            return FindInProgramFiles(relPath, File.Exists);
        }

        /// <summary>Looks in each Program Files folder that is set; '\' separates, a leading separator is ignored.</summary>
        private static string FindInProgramFiles(string relPath, Func<string, bool> exists)
        {
            string relative = relPath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            foreach (string variable in new[] { "ProgramFiles", "ProgramFiles(x86)" })
            {
                string root = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(root) && exists(Path.Combine(root, relative)))
                {
                    return Path.GetFullPath(Path.Combine(root, relative));
                }
            }
            return null;
        }
    }

    #endregion

    #region SingleApplication

    /// <summary>
    /// Tells whether a program runs for a configuration.
    /// </summary>
    /// <remarks>
    /// The process name can't be used (Mono names a managed program "mono-sgen"), so the program notes itself:
    /// while it runs for a configuration, the file NoteFile(program, configuration), i.e.
    /// &lt;temp&gt;/&lt;program name without .exe&gt;/&lt;configuration&gt;.pid, holds its process id as text.
    /// The stand-in instrument program (stubs/xSA) writes it and exits when it is deleted.
    /// </remarks>
    public static class SingleApplication
    {
        /// <summary>The note file of program (e.g. "Agilent.SA.xSA.exe") running for configuration.</summary>
        public static string NoteFile(string program, string configuration)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(program), configuration + ".pid");
        }

        /// <summary>True when the process named in the program's note for configuration is alive (the flags are ignored here).</summary>
        public static bool IsAlreadyRunning(string program, string configuration, bool activate, bool notify)
        {
            try
            {
                string note = NoteFile(program, configuration);
                if (!File.Exists(note))
                {
                    return false;
                }
                using (Process process = Process.GetProcessById(int.Parse(File.ReadAllText(note).Trim())))
                {
                    return !process.HasExited;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is FormatException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }

    #endregion

    #region EnumUtils

    /// <summary>
    /// Display names of enum values.
    /// </summary>
    public static class EnumUtils
    {
        /// <summary>The Description attribute text of value, else defaultName.</summary>
        public static string GetGuiName(Enum value, string defaultName)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null
                : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description != null ? description.Description : defaultName;
        }
    }

    #endregion
}
