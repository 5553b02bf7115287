using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace renranex
{
    public static class FileOperations
    {
        // Every file goes into this one folder, because the wrapper loads IntegrationHub.dll from
        // beside dllwrapper.exe.
        private static readonly string extractFolder = Path.Combine(Path.GetTempPath(), "renranex");

        public static Version GetApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static Version GetEmbeddedDllVersion()
        {
            string fileVersion = FileVersionInfo.GetVersionInfo(LoadEmbeddedFile("IntegrationHub.dll")).FileVersion;
            return Version.TryParse(fileVersion, out Version version) ? version : null;
        }

        /// <summary>
        /// Writes the embedded resource renranex.<paramref name="name"/> into the extract folder
        /// and returns the file's full path.
        /// </summary>
        public static string LoadEmbeddedFile(string name)
        {
            Directory.CreateDirectory(extractFolder);
            string path = Path.Combine(extractFolder, name);

            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("renranex." + name))
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }

            return path;
        }
    }
}
