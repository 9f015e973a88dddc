/*
 * Rearranges the folders under the application's base directory on start and makes sure the
 * reports folders exist. Metabase items sitting inside Fast-WEB-Reports are moved out to a sibling
 * Metabase folder. WebReports contents are then merged in, and the old Reports page folder is
 * retired. Every move goes through MoveEntry, which never overwrites an existing name, so repeated
 * runs leave a settled layout alone. Errors are logged as warnings instead of thrown. Metabase
 * items that arrive from WebReports are only moved aside on a later start, because that step runs
 * first.
 */
using System;
using System.IO;

namespace MobileDeviceManager.Services
{
    // The hosted folder holds the reports, so the page sits at its root and
    // the Metabase lives beside it rather than under it.
    internal static class FastWebReportsLayout
    {
        public static string ReportsRoot
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Fast-WEB-Reports"); }
        }

        public static string MetabaseRoot
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Metabase"); }
        }

        public static string PagePath
        {
            get { return Path.Combine(ReportsRoot, "index.html"); }
        }

        public static void Ensure()
        {
            try
            {
                MoveMetabaseAside();
                MoveReportsIn();
                RetireOldPageFolder();
            }
            catch (Exception ex)
            {
                // An exception here skips the remaining arrangement steps, for example
                // MoveReportsIn when MoveMetabaseAside throws. The folder creation below still
                // runs.
                ManagerLog.Warn("Папките на справките не се подредиха. " + ex.Message);
            }
            try
            {
                // CreateDirectory also creates ReportsRoot when it is missing.
                Directory.CreateDirectory(Path.Combine(ReportsRoot, "TelbebexReports"));
            }
            catch (Exception ex)
            {
                ManagerLog.Warn("Папката за справки не беше създадена. " + ex.Message);
            }
        }

        // The Metabase may lie under Fast-WEB-Reports. Move it out rather
        // than copy it. A copy already in place wins, which makes this safe
        // to run on every start.
        private static void MoveMetabaseAside()
        {
            if (!Directory.Exists(ReportsRoot))
                return;
            // The Metabase folder is created even when none of the listed entries exist under
            // ReportsRoot.
            Directory.CreateDirectory(MetabaseRoot);

            // MoveEntry does nothing for a name that is absent, so a missing entry is simply
            // skipped.
            foreach (string name in new[] { "metabase.jar", "jre", "java", "data", "plugins" })
                MoveEntry(
                    Path.Combine(ReportsRoot, name),
                    Path.Combine(MetabaseRoot, name));

            // A jre or java folder can remain here after a merge, because clashing files stay in
            // the source.
            DropDuplicateJava();
        }

        private static void DropDuplicateJava()
        {
            // Only once an intact copy is in place, so a failed move never
            // leaves either installer without a Java to boot with.
            foreach (string folder in new[] { "jre", "java" })
            {
                string extra = Path.Combine(ReportsRoot, folder);
                string intact = Path.Combine(MetabaseRoot, folder, "bin", "java.exe");
                // For example, without Metabase/jre/bin/java.exe the leftover Fast-WEB-Reports/jre
                // is kept.
                if (!Directory.Exists(extra) || !File.Exists(intact))
                    continue;
                try
                {
                    Directory.Delete(extra, true);
                }
                catch (Exception ex)
                {
                    ManagerLog.Warn("Старото Java в Fast-WEB-Reports не се изтри. " + ex.Message);
                }
            }
        }

        // Reports found under WebReports are moved into Fast-WEB-Reports
        // rather than copied. MoveEntry merges instead of overwriting.
        private static void MoveReportsIn()
        {
            string old = Path.Combine(AppContext.BaseDirectory, "WebReports");
            if (!Directory.Exists(old))
                return;
            Directory.CreateDirectory(ReportsRoot);
            // Each top-level entry is merged separately, so one clash leaves only that entry
            // behind.
            foreach (string entry in Directory.GetFileSystemEntries(old))
                MoveEntry(entry, Path.Combine(ReportsRoot, Path.GetFileName(entry)));
            // WebReports is removed only when every entry has moved out.
            DeleteIfEmpty(old);
        }

        private static void RetireOldPageFolder()
        {
            string old = Path.Combine(AppContext.BaseDirectory, "Reports");
            if (!Directory.Exists(old))
                return;
            string stock = Path.Combine(old, "stock");
            if (Directory.Exists(stock))
                { try { Directory.Delete(stock, true); } catch { } }
            string page = Path.Combine(old, "index.html");
            if (File.Exists(page))
            {
                // A page already at PagePath wins, and the old copy is deleted instead of moved.
                if (!File.Exists(PagePath))
                    MoveEntry(page, PagePath);
                else
                    { try { File.Delete(page); } catch { } }
            }
            DeleteIfEmpty(old);
        }

        /// <summary>
        /// A directory is moved whole when the destination name is free, merged entry by entry when
        /// a directory holds the name, and left alone when a file does. A file moves only when its
        /// destination name is free. For example, merging a/{x,y} into an existing a/{x} moves y,
        /// keeps x in the source, and keeps the source folder.
        /// </summary>
        private static void MoveEntry(string source, string destination)
        {
            if (Directory.Exists(source))
            {
                if (!Directory.Exists(destination) && !File.Exists(destination))
                {
                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent))
                        Directory.CreateDirectory(parent);
                    Directory.Move(source, destination);
                    return;
                }
                if (!Directory.Exists(destination))
                    return; // a file holds the name, leave the tree alone
                foreach (string entry in Directory.GetFileSystemEntries(source))
                    MoveEntry(entry, Path.Combine(destination, Path.GetFileName(entry)));
                // The source folder goes only when nothing was left behind by clashes.
                DeleteIfEmpty(source);
                return;
            }

            if (!File.Exists(source) || File.Exists(destination) || Directory.Exists(destination))
                return;
            string parentDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parentDir))
                Directory.CreateDirectory(parentDir);
            File.Move(source, destination);
        }

        private static void DeleteIfEmpty(string path)
        {
            try
            {
                // Only an empty folder is removed. A failure, such as a folder in use, is silently
                // ignored.
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                    Directory.Delete(path);
            }
            catch
            {
            }
        }
    }
}
