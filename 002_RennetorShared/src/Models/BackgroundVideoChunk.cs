/*
 * One numbered piece of a file sent in parts, carrying its position, the piece count, the whole
 * size and a checksum alongside its data.
 */
namespace Rennetor.Shared.Models
{
    public class BackgroundVideoChunk
    {
        public string FileName { get; set; } = "";
        public int ChunkIndex { get; set; }
        public int TotalChunks { get; set; }
        public long TotalSize { get; set; }
        public string Checksum { get; set; } = "";
        /// <summary>Base64-encoded chunk data</summary>
        public string Data { get; set; } = "";
    }
}
