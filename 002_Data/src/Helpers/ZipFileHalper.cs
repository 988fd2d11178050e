/*
 * Unpacks zip archives into a folder, replacing existing top-level entries. The first overload
 * finds an archive by name fragments and hands it to the second. The second extracts into a
 * temporary subfolder, moves each top-level file and folder into the destination, replacing any
 * with the same name, then removes the temporary folder and by default deletes the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;

namespace Data.Helpers
{
    public static class ZipFileHalper
    {
        /// <summary>
        /// A zip matches when its file name contains every string in zipFileContainsNames, so an
        /// empty list matches every zip. Only the first match in Directory.GetFiles order is
        /// extracted.
        /// </summary>
        public static void ExtractToDirectory(string pathToSearchZipFile, List<string> zipFileContainsNames, string destinationDirectoryName, bool deleteAfterExtract = true)
        {
            if (!Directory.Exists(pathToSearchZipFile))
                throw new DirectoryNotFoundException(pathToSearchZipFile);

            string[] allZipFiles = Directory.GetFiles(pathToSearchZipFile, "*.zip");

            List<string> findZipFiles = allZipFiles
                .Where(zipFile => zipFileContainsNames.All(name => Path.GetFileName(zipFile).Contains(name)))
                .ToList();


            if (!findZipFiles.Any())
                throw new FileNotFoundException($"Zip files by path \"{pathToSearchZipFile}\" not founds.\nSearching files names list: [{string.Join(", ", zipFileContainsNames)}]");

            ExtractToDirectory(findZipFiles.First(), destinationDirectoryName, deleteAfterExtract);
        }


        public static void ExtractToDirectory(string zipFileFullName, string destinationDirectoryName, bool deleteAfterExtract = true)
        {
            Console.WriteLine($"Zip's path: {zipFileFullName}");

            // The temporary folder sits inside the destination and is wiped first, so leftovers
            // from an earlier run cannot collide with extracted entries. CreateDirectory also
            // creates a missing destination.
            string tempExtractPath = Path.Combine(destinationDirectoryName, "tempUnzip");

            // Создаем временную папку
            if (Directory.Exists(tempExtractPath))
                Directory.Delete(tempExtractPath, recursive: true);

            Directory.CreateDirectory(tempExtractPath);

            // Распаковываем архив во временную папку
            ZipFile.ExtractToDirectory(zipFileFullName, tempExtractPath);

            // Получаем все файлы и папки из временной папки
            string[] extractedFiles = Directory.GetFiles(tempExtractPath);
            // Only top-level entries are listed; nested content moves with its folder. This leaves
            // the temporary folder empty for the non-recursive delete at the end.
            string[] extractedFolders = Directory.GetDirectories(tempExtractPath);

            // Перемещаем файлы из временной папки в основную с заменой
            foreach (var file in extractedFiles)
            {
                FileInfo fileInfo = new FileInfo(file);
                string destFile = Path.Combine(destinationDirectoryName, fileInfo.Name);

                // An existing file is deleted first, because File.Move fails when the target
                // exists.
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                    File.Move(fileInfo.FullName, destFile);
                }
                else
                {
                    File.Move(fileInfo.FullName, destFile);
                }
            }

            // Перемещаем папки из временной папки в основную с заменой
            foreach (var folder in extractedFolders)
            {
                DirectoryInfo folderInfo = new DirectoryInfo(folder);
                string destFolder = Path.Combine(destinationDirectoryName, folderInfo.Name);

                // An existing folder is removed as a whole, not merged, so files in it that the
                // archive lacks are lost.
                if (Directory.Exists(destFolder))
                {
                    Directory.Delete(destFolder, recursive: true);
                    Directory.Move(folderInfo.FullName, destFolder);
                }
                else
                {
                    Directory.Move(folderInfo.FullName, destFolder);
                }
            }

            // Удаляем временную папку
            Directory.Delete(tempExtractPath);

            // удаляем загруженный архив
            if (deleteAfterExtract)
                DeleteFile(zipFileFullName);
        }

        private static void DeleteFile(string zipFilePath) => File.Delete(zipFilePath);
    }
}
