/*
 * Plain record of one file-system entry: name, path, folder flag, size and extension.
 */
namespace norbeLix.BL.Models
{
    public class FileItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public string Extension { get; set; }
    }
}
