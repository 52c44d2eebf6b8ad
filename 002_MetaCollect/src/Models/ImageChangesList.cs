/*
 * Two image lists: entries to remove from the backup and entries to add to it.
 */
using System.Collections.Generic;

namespace MetaCollect
{
    public class ImageChangesList
    {
        public List<ImageMeta> DeleteFromBackup { get; set; } = new List<ImageMeta>();
        public List<ImageMeta> AddToBackup { get; set; } = new List<ImageMeta>();
    }
}
