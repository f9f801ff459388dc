// Stand-in for the LZMA SDK's C# decoder, which no registry here serves: SharpCompress's decoder has the members Install calls.
namespace SevenZip.Compression.LZMA{internal sealed class Decoder:SharpCompress.Compressors.LZMA.Decoder{}}
