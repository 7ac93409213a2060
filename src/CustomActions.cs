/*
 * Windows Installer custom actions that run inside an MSI session and talk to it only through
 * session properties and the log. CopyFiles reads two pipe-separated folder lists and pairs them
 * by position. It hands each differing pair to CopyData, which walks the source tree file by file
 * and rebuilds its layout under the destination. IsClassicValidate searches two license folders
 * relative to the MSI file for a matching license. It sets FULLBUILD or SHORTBUILD depending on
 * the result. Both actions read properties through GetParam.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using System.Runtime.InteropServices;

namespace syvetra
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult CopyFiles(Session session)
        {
            session.Log($"Начало выполнения {nameof(CopyFiles)}");
            try
            {
                // GetParam returns string.Empty for a missing property, and splitting that yields
                // one empty entry, so a missing list still gives one pair.
                string[] SourceFolders  = GetParam(session, "SourceFolder").Split('|');
                string[] DestFolders    = GetParam(session, "DestinationFolder").Split('|');

                // Folders are paired by index, so the counts must agree; "A|B" against "C" gives 2
                // against 1 and fails before anything is copied.
                if (SourceFolders.Length != DestFolders.Length) { Trace.Assert(SourceFolders.Length != DestFolders.Length); session.Log("Количество входных путей не совпало с количеством выходных"); return ActionResult.Failure; }

                for ( int i = 0; i < SourceFolders.Length; i++ )
                {
                    string source           = WinApi.APIMethods.RestorePath(SourceFolders[i].Trim());
                    string destination      = WinApi.APIMethods.RestorePath(DestFolders[i].Trim());
                    // The index is zero-based, so the first of two tasks logs as (0/2).
                    session.Log($"Выполнение задачи ({i}/{SourceFolders.Length}): Копирование файлов\r\n* из: {source}\r\n* в: {destination}");
                    // A failure in any pair is logged, wrapped with its task index and rethrown,
                    // which stops the remaining pairs; the outer catch turns it into
                    // ActionResult.Failure.
                    try
                    {
                        // This is an exact string comparison after trimming, so two empty entries
                        // are skipped here, while a single empty side reaches CopyData and throws.
                        if (source == destination) { session.Log("Входной и выходной каталоги совпали - пропускаем (" + source + ")"); continue; }
                        CopyData(session, source, destination);
                    }
                    catch (Exception e) { session.Log($"Выполнение задачи ({i}/{SourceFolders.Length}) Закончилось ошибкой: {e.Message}"); throw new Exception($"Выполнение задачи ({i}/{SourceFolders.Length}) Закончилось ошибкой: {e.Message}", e); }
                }
            }
            catch (Exception ex) { session.Log($"Ошибка выполнения {nameof(CopyFiles)}:\r\n\t" + ex.Message); return ActionResult.Failure; }

            session.Log($"Завершено выполнение {nameof(CopyFiles)}");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult IsClassicValidate(Session session)
        {
            session.Log($"Начало выполнения {nameof(IsClassicValidate)}");

            try
            {
                // Read without formatting, so the raw OriginalDatabase value is used as the path
                // of the MSI file.
                string filename = GetParam(session, "OriginalDatabase", false);
                session.Log("MSI filename (OriginalDatabase): " + filename);
                string parent = WinApi.APIMethods.GetParentPath(filename);
                session.Log("Source Directory: " + parent);

                List<string> paths_for_search = new List<string>();
                // The first search folder is License5\module beside the MSI; the second is
                // License\module in the parent of the MSI's folder.
                string path = parent + "\\License5\\module";
                paths_for_search.Add(path); session.Log("Add license folder: " + path);
                path = WinApi.APIMethods.RestorePath(parent + "\\..\\License\\module");
                paths_for_search.Add(path); session.Log("Add license folder: " + path);

                foreach ( string folder in paths_for_search )
                {
                    if ( !WinApi.APIMethods.DirectoryExists(folder) ) {
                        session.Log("Каталог с лицензиями не найден: " + folder);
                        continue;
                    }
                    else
                    {
                        // The pattern is unanchored and its dots are unescaped, so it matches
                        // anywhere in the full path. For example, ...\ABC_EXTENDED_5.1.2.mlic
                        // matches.
                        string regex = @".+_EXTENDED_5.\d+.\d+(.\d+)?.mlic";
                        string[] files = WinApi.APIMethods.GetFilesRecurse(folder);
                        foreach ( string f in files)
                        {
                            if ( Regex.IsMatch(f, regex, RegexOptions.IgnoreCase) )
                            {
                                // The first match ends the search at once, so SHORTBUILD stays
                                // unset when FULLBUILD is set.
                                session["FULLBUILD"] = "TRUE";
                                session.Log("Это SWAAP версия!");
                                session.Log($"Выполнено {nameof(IsClassicValidate)}");
                                return ActionResult.Success;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { session.Log($"Ошибка выполнения {nameof(IsClassicValidate)}\r\n\t" + ex.Message); return ActionResult.Failure; }

            // Reached when neither folder exists or no file matches; after an exception neither
            // property is set and the action fails.
            session.Log("Не нашли нужной лицензии. Будет считаться Classic версией");
            session["SHORTBUILD"] = "TRUE";
            session.Log($"Выполнено {nameof(IsClassicValidate)}");

            return ActionResult.Success;
        }

        /// <summary>
        /// Never returns null: a null or empty property comes back as string.Empty without being
        /// formatted. With format set, the value is passed through session.Format to expand
        /// installer formatted syntax.
        /// </summary>
        private static string GetParam(Session session, string ParamName, bool format = true)
        {
            string Value = session[ParamName];
            if (string.IsNullOrEmpty(Value)) { session.Log($"Значение '{ParamName}' пустая строка или NULL"); return string.Empty; }
            if (format) { Value = session.Format(Value); }
            session.Log($"Параметр '{ParamName}': " + Value);
            return Value;
        }

        private static void CopyData(Session session, string source, string destination)
        {
            // ArgumentNullException derives from ArgumentException, but this throw sits outside
            // the per-file try below, so it reaches the caller.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(destination)) { session.Log($"Значение источника Source ('{source}') или назначения Destination ('{destination}') пустое\r\n\t=>Копирование пропущено!"); throw new ArgumentNullException($"Значение источника Source ('{source}') или назначения Destination ('{destination}') пустое"); }
            source = WinApi.APIMethods.ConvertToUNCPath(source);
            destination = WinApi.APIMethods.ConvertToUNCPath(destination);

            // A missing source folder is only logged, so it is not treated as an error.
            if ( WinApi.APIMethods.DirectoryExists(source) )
            {
                session.Log($"Копирование данных каталога: \"{source}\"\r\nВ каталог: \"{destination}\"");
                string[] files = WinApi.APIMethods.GetFilesRecurse(source);
                foreach (string path in files)
                {
                    session.Log("\tИсточник: " + path);
                    // Only ArgumentException raised by the two path helpers is skipped here.
                    // Errors inside the inner try are rewrapped as plain Exception and abort the
                    // whole copy.
                    try
                    {
                        // Builds the target path by keeping the file's position relative to source
                        // under destination.
                        string destination_path = WinApi.APIMethods.GetFileNameInNewFolder(path, source, destination);
                        string newfolder = WinApi.APIMethods.GetParentPath(destination_path);
                        try
                        {
                            // Missing target folders are created per file, and the Win32 error
                            // code is captured right after the failed call.
                            if ( !WinApi.APIMethods.DirectoryExists(newfolder) ) { if (!WinApi.APIMethods.CreateDirectory(newfolder)) { session.Log($"\tОшибка создания каталога: {newfolder}"); throw new Exception($"Ошибка создания каталога: {newfolder} (код ошибки {Marshal.GetLastWin32Error()})"); }  }
                            session.Log("\tНазначение: " + destination_path);
                            if ( !WinApi.APIMethods.CopyFile(path, destination_path) ) { throw new Exception($"Ошибка копирование файла (код ошибки {Marshal.GetLastWin32Error()})"); }
                        }
                        catch (Exception ex) { session.Log($"Ошибка копирования файла:\r\n* из: {path}\r\n* в: {destination_path}\r\nСообщение: " + ex.Message); throw new Exception($"Ошибка копирования файла:\r\n* из: {path}\r\n* в: {destination_path}\r\nСообщение: " + ex.Message, ex); }
                    }
                    catch (ArgumentException ex) { session.Log($"Пропуск ошибки: {ex.Message}"); }
                }
            }
            else { session.Log("Пропуск несуществующего каталога: " + source); }
        }
    }
}
