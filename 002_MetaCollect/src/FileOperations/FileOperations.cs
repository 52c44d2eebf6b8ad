/*
 * Manages the files the app keeps on disk: copying a user's image into the images folder,
 * mirroring it into the backup folder, and on deletion either moving the backup copy into the
 * deleted-photos folder or removing it. Folder paths and the keep-deleted switch come from the
 * injected settings. Every copy goes through SafeFileCopy, which retries locked files. Every
 * target path keeps only the source file name, so same-named files from different folders
 * overwrite one another. It also builds temp-file names, empties the shared temp folder, turns
 * counters into rounded percentages and asks nvidia-smi for free GPU memory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MetaCollect;

public class FileOperations
{
    private readonly Settings _settings;
    private readonly IAppLogger _logger;

    public FileOperations(Settings settings, IAppLogger logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Returns the new path inside the images folder. It returns null when the file already sits in
    /// one of the app's own folders, has no directory part, or does not exist. Both target folders
    /// are created first so later backup calls find them.
    /// </summary>
    public string? CopyImageToImagesFolder(string imagePath)
    {
        if (IsFileFromUserPhotosFolders(imagePath))
            return null;

        CheckAndCreateDirectory(_settings.ImagesFolder);
        CheckAndCreateDirectory(_settings.BackupFolder);

        if (File.Exists(imagePath))
        {
            var currentFile = GetCurrentImageFile(imagePath);
            SafeFileCopy(imagePath, currentFile);
            return currentFile;
        }

        return null;
    }

    /// <summary>
    /// Copies the image's current file into the backup folder under the same name, overwriting an
    /// older backup; nothing happens when the file is missing.
    /// </summary>
    public void AddUpdateToBackup(ImageMeta file)
    {
        CheckAndCreateDirectory(_settings.ImagesFolder);
        CheckAndCreateDirectory(_settings.BackupFolder);

        if (File.Exists(file.FullPath))
        {
            SafeFileCopy(file.FullPath, GetBackupFile(file.FullPath));
        }
    }

    public void DeleteFromBackup(ImageMeta file)
    {
        CheckAndCreateDirectory(_settings.ImagesFolder);
        CheckAndCreateDirectory(_settings.BackupFolder);

        var backupFile = GetBackupFile(file.FullPath);
        // The backup name is derived from the file name of FullPath only, so it finds the copy
        // AddUpdateToBackup made. With SaveDeletedPhotos set, the backup is moved by copying and
        // then deleting it. If the copy throws after its retries, the delete is skipped and the
        // backup stays where it was.
        if (_settings.SaveDeletedPhotos)
        {
            CheckAndCreateDirectory(_settings.DeleteBackupFolder);
            if (File.Exists(backupFile))
            {
                SafeFileCopy(backupFile, Path.Combine(_settings.DeleteBackupFolder, Path.GetFileName(backupFile)));
                DeleteFileIfExist(backupFile);
            }
        }
        else
        {
            DeleteFileIfExist(backupFile);
        }
    }

    public string GetBackupFile(string file)
    {
        return Path.Combine(_settings.BackupFolder, Path.GetFileName(file));
    }

    public string GetCurrentImageFile(string file)
    {
        return Path.Combine(_settings.ImagesFolder, Path.GetFileName(file));
    }

    /// <summary>
    /// The result is always a .png under the shared temp folder whatever the source type; for
    /// example "photo.jpg" with index 2 gives "photo_temp_2.png" there.
    /// </summary>
    public string GetTempFile(string file, int tempIndex)
    {
        var originName = Path.GetFileNameWithoutExtension(file);
        return Path.Combine(Settings.TempFolder, $"{originName}_temp_{tempIndex}.png");
    }

    /// <summary>
    /// Deletes top-level files only. The first failure, including a missing temp folder, stops the
    /// loop and is logged instead of thrown, so some files can remain.
    /// </summary>
    public void CleanTempFolder()
    {
        try
        {
            foreach (var file in Directory.GetFiles(Settings.TempFolder))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Помилка видалення файлів у тимчасовій теці");
        }
    }

    /// <summary>
    /// Retries only on IOException, such as a file held open elsewhere; other exceptions propagate
    /// on the first attempt. With the defaults there are up to five attempts and four one-second
    /// waits that block the calling thread before the last error is logged and rethrown. It returns
    /// false only when maxRetries is zero or less, since the loop then never runs.
    /// </summary>
    public bool SafeFileCopy(string sourcePath, string destinationPath, int maxRetries = 5, int delayOnRetry = 1000)
    {
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                // Спробуємо скопіювати файл
                File.Copy(sourcePath, destinationPath, true);
                return true;
            }
            catch (IOException ex) when (i < maxRetries)
            {
                // Якщо це остання спроба, кидаємо виключення
                if (i == maxRetries - 1)
                {
                    _logger.Error(ex, "Не вдалося скопіювати файл за шляхом " + destinationPath);
                    throw;
                }

                // Інакше чекаємо перед наступною спробою
                System.Threading.Thread.Sleep(delayOnRetry);
            }
        }
        return false;
    }

    public void CheckAndCreateDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    public void DeleteFileIfExist(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// True means the path must not be imported: it has no directory part or lies directly in the
    /// images, backup or deleted-backup folder. The check is plain string equality, so a path
    /// written with a different case or trailing separator does not match.
    /// </summary>
    public bool IsFileFromUserPhotosFolders(string path)
    {
        var folderPath = Path.GetDirectoryName(path);

        if (string.IsNullOrEmpty(folderPath))
            return true;

        if (folderPath == _settings.ImagesFolder
            || folderPath == _settings.BackupFolder
            || folderPath == _settings.DeleteBackupFolder)
            return true;

        return false;
    }

    /// <summary>
    /// Keeps the file beside the original with "-temp" before the extension, so "a/b.jpg" becomes
    /// "a/b-temp.jpg".
    /// </summary>
    public static string CreateTempFilePath(string originFile)
    {
        // Отримуємо директорію оригінального файлу
        string directory = Path.GetDirectoryName(originFile);

        // Отримуємо ім'я оригінального файлу без розширення
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originFile);

        // Отримуємо розширення оригінального файлу
        string extension = Path.GetExtension(originFile);

        // Додаємо "-temp" до імені файлу без розширення
        string newFileName = fileNameWithoutExtension + "-temp" + extension;

        // Об'єднуємо директорію з новим ім'ям файлу
        string resultPath = Path.Combine(directory, newFileName);

        return resultPath;
    }

    /// <summary>
    /// Reports the percentage for the value before incrementing it, so a loop can call it once per
    /// item. With currentItem 3 and totalItems 8 it returns 38 (37.5 rounded to even by Math.Round)
    /// and leaves currentItem at 4. A non-positive total gives 0 and leaves the counter unchanged.
    /// </summary>
    public int CreatePercent(ref int currentItem, int totalItems)
    {
        if (totalItems <= 0) return 0;

        double percent = ((double)currentItem / totalItems) * 100;
        currentItem++;

        return (int)Math.Round(percent); // округлення до найближчого цілого
    }

    public int CreatePercent(int currentItem, int totalItems)
    {
        if (totalItems <= 0) return 0;

        double percent = ((double)currentItem / totalItems) * 100;

        return (int)Math.Round(percent); // округлення до найближчого цілого
    }

    /// <summary>
    /// Reads the first line of the nvidia-smi free-memory query, requested in MiB without units or
    /// header, and converts it to bytes, so 8192 becomes 8589934592. Any failure to start the tool,
    /// read its output or parse it yields (false, 0).
    /// </summary>
    public (bool state, long memory) GetAvailableGPUMemory()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=memory.free --format=csv,nounits,noheader",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                var freeMemoryStr = result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if (freeMemoryStr.Length > 0 && long.TryParse(freeMemoryStr[0], out long freeMemoryInMB))
                    return (true, freeMemoryInMB * 1024 * 1024);
            }
        }
        catch
        {

        }

        return (false, 0);
    }
}
