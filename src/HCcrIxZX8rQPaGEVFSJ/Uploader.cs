/*
 * Declares a callback type that receives a name and a stream.
 */
using System.IO;

namespace HCcrIxZX8rQPaGEVFSJ
{
	internal delegate void Uploader(string name, Stream stream);
}
