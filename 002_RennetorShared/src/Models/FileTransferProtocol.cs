namespace Rennetor.Shared.Models;

/// <summary>Constants for the file-transfer wire protocol.</summary>
public static class FileTransferConstants
{
	/// <summary>Raw bytes per file chunk.</summary>
	public const int ChunkSize = 384 * 1024;
}

/// <summary>
/// Message-type identifiers carried in the WebSocket message's `type` field for
/// file-transfer operations.
/// </summary>
public static class FileTransferOp
{
	/// <summary>
	/// These strings travel on the wire, so both ends must spell them identically; renaming one
	/// breaks the protocol.
	/// </summary>
	public const string ListDir = "ListDir";
	public const string ListDrives = "ListDrives";
	public const string Mkdir = "Mkdir";
	public const string Rename = "Rename";
	public const string Delete = "Delete";
	public const string Get = "Get";
	public const string FileBegin = "FileBegin";
	public const string FileChunk = "FileChunk";
	public const string FileComplete = "FileComplete";
	public const string BatchComplete = "BatchComplete";
	public const string Cancel = "Cancel";
}
