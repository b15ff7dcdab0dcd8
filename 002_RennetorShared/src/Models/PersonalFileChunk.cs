namespace Rennetor.Shared.Models;

/// <summary>
/// Represents a chunked data packet for transferring large personal files or registry structures.
/// - If ChunkIndex = -1, the file is small (&lt;= 500KB), and Data contains the full Base64 string.
/// - If ChunkIndex 0..N, it's part of a chunked transfer.
/// </summary>
public class PersonalFileChunk
{
    /// <summary>
    /// Chunks for one transfer share ConfigName; a ChunkIndex of -1 marks a single-packet transfer.
    /// </summary>
    public string ConfigName { get; set; } = "";
    public int ChunkIndex { get; set; }
    public int TotalChunks { get; set; }
    public long TotalSize { get; set; }
    public string Checksum { get; set; } = "";
    /// <summary>
    /// Holds Base64 text, so the payload is about a third larger than the raw bytes.
    /// </summary>
    public string Data { get; set; } = "";
}
