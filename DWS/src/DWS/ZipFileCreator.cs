/*
 * Gathers files from folders or wildcard paths and packs them into one zip archive, as used for
 * the log upload. GetAllFilesFromList turns each item into file paths. CreateZipFile then adds
 * each file under its bare name, and first copies any file that FileLocked reports as not openable
 * exclusively. A failure on one file is logged and skipped, so the archive may hold fewer files
 * than were listed.
 */
using Fennerex.Components.Diagnostics;
using Fennerex.Components.LanviLinManager;
using Fennerex.Components.LanviLinManager.TransactionsManager;
using Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DWS
{
    public static class ZipFileCreator
    {

        public static void CreateZipFile(string fileName, IEnumerable<string> files)
        {
            Logger.WriteLine("CreateZipFile zipfilename:{0}, filelist:[{1}]", fileName, files.ToString());
            // Deleted first because opening in Create mode fails when the file already exists.
            if (File.Exists(fileName))
            {
                Logger.WriteLine("CreateZipFile remove old file");
                File.Delete(fileName);
            }

            using (var archive = ZipFile.Open(fileName, ZipArchiveMode.Create))
            {
                try
                {
                    // Entries use only the file name, so equal names from different folders give
                    // duplicate entries.
                    foreach (var file in files)
                    {
                        try
                        {
                            // A file that cannot be opened exclusively is archived through a copy:
                            // app.log becomes the entry app_clone.log, and the copy is deleted
                            // afterwards. A missing file also takes this path and fails at the
                            // copy.
                            if (FileLocked(file))
                            {
                                var extension = Path.GetExtension(file);

                                var clone = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_clone" + extension);
                                File.Copy(file, clone, true);
                                archive.CreateEntryFromFile(clone, Path.GetFileName(clone), CompressionLevel.Optimal);
                                File.Delete(clone);
                            }
                            else archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                        }
                        catch (Exception ex)
                        {
                            // One file's failure is logged and the remaining files still go in.
                            Logger.WriteLine("CreateZipFile exception on file {0}: {1}", file, ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("CreateZipFile exception on file {0}: {1}", fileName, ex.Message);
                    archive.Dispose();
                    throw ex;
                }
                archive.Dispose();
                Logger.WriteLine("CreateZipFile {0} successfully", fileName);
            }
        }

        public static bool FileLocked(string FileName)
        {
            FileStream fs = null;

            try
            {
                // Any failure to open for exclusive read, such as a missing file or no permission,
                // counts as locked; a successful open is closed again in finally.
                fs = File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (UnauthorizedAccessException)
            {
                // If we don't have permission, we can't open it, hence my guess is, this didn't work
                // In any case, try something else instead of returning a potentially bad value

                try
                {
                    // Do nothing with this stream, you just need to open it and see if it blows up
                    // Will enter the catch, if it has problems
                    fs = File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.None);
                }
                catch (Exception)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

            //file is not locked
            return false;
        }

        public static IEnumerable<string> GetAllFilesFromList(IEnumerable<string> items)
        {
            List<string> retValue = new List<string>();

            foreach (var item in items)
            {
                string searchPattern;
                string path;
                if (item.Contains("*") || item.Contains("?"))
                {
                    // A pattern with no folder is looked up in the current folder.
                    path = item.LastIndexOf(Path.DirectorySeparatorChar) < 0 ? "." : item.Substring(0, item.LastIndexOf(Path.DirectorySeparatorChar));
                    searchPattern = item.Substring(item.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                }
                else
                {
                    path = item;
                    searchPattern = "*";
                }

                try
                {
                    retValue.AddRange(Directory.GetFiles(path, searchPattern));
                }
                catch
                {
                    // When listing fails, for instance because the folder is missing or the item
                    // is a file, the item is added as it stands and CreateZipFile later tries to
                    // archive it.
                    retValue.Add(item);
                }
            }

            return retValue.ToArray();
        }
    }
}
