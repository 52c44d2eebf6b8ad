using Newtonsoft.Json;

namespace MetaCollect
{
    /// <summary>
    /// Diffs stored image meta against the images now found on disk and reports what to add to or
    /// delete from the backup.
    /// </summary>
    public class ChangesDetector
    {
        private readonly ImageHelper _imageHelper;
        private readonly FileOperations _fileOperations;

        public ChangesDetector(ImageHelper imageHelper, FileOperations fileOperations)
        {
            _imageHelper = imageHelper;
            _fileOperations = fileOperations;
        }
        /// <summary>
        /// Asynchronously find all changes between two sets of images (oldDict and newDict) based on their hashes
        /// </summary>
        /// <param name="oldDict">Dictionary of old images. Usually it is a previous meta that diver stored in json.</param>
        /// <param name="newDict">Dictionary of new images that was found in images folder.</param>
        /// <returns>Image changes containing list of images that need to add or delete from backup.</returns>
        public async Task<ImageChangesList> FindChangesAsync(Dictionary<string, ImageMeta> oldDict, Dictionary<string, ImageMeta> newDict, Action<int>? onPercentChanged = null, bool useProcessedHashForCompare = true)
        {
            ImageChangesList changes = new ImageChangesList();
            int processedChanges = 0;
            // Every entry in both dictionaries counts as one progress step, so 100% is reached
            // only after both loops. For example, 3 old and 5 new entries give 8 steps.
            int allActions = oldDict.Count + newDict.Count;
            // Find new images or images that must be updated
            foreach (var newItem in newDict)
            {
                if (!oldDict.TryGetValue(newItem.Key, out var oldItem))
                {
                    // new item was loaded
                    changes.AddToBackup.Add(CopyImage(newItem.Value)); 
                }
                else if (!await IsEqualAsync(oldItem, newItem.Value, useProcessedHashForCompare))
                {
                    // item was changed
                    changes.AddToBackup.Add(CopyImage(newItem.Value)); 
                }
                else if (oldItem.IsLoadingError == true && newItem.Value.IsLoadingError == false)
                {
                    // If there was an error with the old image, but not with the new one, we should update the metadata
                    oldItem.ErrorReason = null;
                    oldItem.ByteSize = newItem.Value.ByteSize;
                    if (newItem.Value.Meta != null)
                        oldItem.Meta = CopyImageMeta(newItem.Value.Meta);
                }
                onPercentChanged?.Invoke(_fileOperations.CreatePercent(ref processedChanges, allActions));
                oldItem = null; // Clean up reference for next iteration
            }

            // Find all removed images
            foreach (var oldItem in oldDict)
            {
                // all items what need to delete from backup
                if (!newDict.ContainsKey(oldItem.Key))
                    changes.DeleteFromBackup.Add(oldItem.Value);
                onPercentChanged?.Invoke(_fileOperations.CreatePercent(ref processedChanges, allActions));
            }
            return changes;
        }
        /// <summary>
        /// Compares two images asynchronously based on their hash values.
        /// </summary>
        /// <param name="oldItem">Old image meta.</param>
        /// <param name="newItem">New image meta.</param>
        /// <returns>True if the hash values of both images are identical, otherwise false.</returns>
        /// <remarks>
        /// new item always calculate original file hash, but to old it only required to use original hash for sync and processed for reprocess
        /// </remarks>
        public async Task<bool> IsEqualAsync(ImageMeta oldItem, ImageMeta newItem, bool useProcessedHashForCompare = true)
        {
            // Handle the case where there is no metadata associated with either image.
            if (oldItem.Meta == null || newItem.Meta == null)
                return true;

            // Determine which hash to use from the old item based on whether processing should consider the processed hash.
            string? oldHash = (oldItem.IsProcessed && useProcessedHashForCompare) ? oldItem.Meta?.ProcessedImageHash : oldItem.Meta?.OriginalImageHash;
            string? newHash = null;
            // Compute the hash for the old image if not already available.
            if (oldHash == null)
            {
                // A missing processed hash is not recomputed; otherwise the backup file is hashed.
                if (!(oldItem.IsProcessed && useProcessedHashForCompare))
                    oldHash = await _imageHelper.ImageLoadersSavers.GetImageHashAsync(_fileOperations.GetBackupFile(oldItem.FullPath));
                // Update the metadata if applicable.
                if (oldItem.Meta != null && oldHash != null)
                    oldItem.Meta.OriginalImageHash = oldHash;
                // Set an error reason if the hash could not be computed.
                if (oldHash == null)
                {
                    oldItem.ErrorReason = ErrorReasons.HashLoadError;
                    return false;
                }
            }
            if (newHash == null)
            {
                // The new hash is always recomputed from the file on disk, and it overwrites
                // OriginalImageHash even when it is null.
                newHash = await _imageHelper.ImageLoadersSavers.GetImageHashAsync(newItem.FullPath);
                if (newItem.Meta != null)
                    newItem.Meta.OriginalImageHash = newHash;
                if (newHash == null)
                {
                    newItem.ErrorReason = ErrorReasons.HashLoadError;
                    return false;
                }
            }
            return oldHash == newHash;
        }
        /// <summary>
        /// Creates a deep copy of the specified image metadata.
        /// </summary>
        /// <param name="imageMeta">The image metadata to copy.</param>
        /// <returns>
        /// A new ImageMeta instance representing a copy of the specified image metadata.
        /// </returns>
        public ImageMeta CopyImage(ImageMeta imageMeta) => JsonConvert.DeserializeObject<ImageMeta>(JsonConvert.SerializeObject(imageMeta))!;
        /// <summary>
        /// Performs a deep copy of the specified DetailedImageMeta instance.
        /// </summary>
        /// <param name="imageMeta">The DetailedImageMeta instance to copy.</param>
        /// <returns>A new DetailedImageMeta instance that is a deep copy of the original, or null if the input is null or deep copy fails.</returns>
        public DetailedImageMeta? CopyImageMeta(DetailedImageMeta? imageMeta)
        {
            if (imageMeta == null)
                return null;
            return JsonConvert.DeserializeObject<DetailedImageMeta>(JsonConvert.SerializeObject(imageMeta))!;
        }
    }
}
