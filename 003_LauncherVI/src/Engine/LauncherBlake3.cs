/*
 * Computes 32-byte BLAKE3 digests of a whole byte span, or of a file read fully into memory, one
 * chunk at a time. Hash splits the input into 1024-byte chunks; each chunk is compressed block by
 * block from the IV to get a chaining value. The chaining values are merged pairwise on a stack
 * into a binary tree. The last chunk and each parent above it are held as a NodeOutput, so the
 * final compression can be rerun with the ROOT flag to produce the digest.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace LauncherVI.Engine;

/// <summary>
/// BLAKE3 摘要（32 字节），逐块顺序处理，不做并行。
/// </summary>
internal static class LauncherBlake3
{
    /// <summary>
    /// The standard BLAKE3 initial words; they seed each chunk's chaining value, every parent node
    /// and state words 8 to 11 of every compression.
    /// </summary>
    private static readonly uint[] IV =
    [
        0x6A09E667, 0xBB67AE85, 0x3C6EF372, 0xA54FF53A,
        0x510E527F, 0x9B05688C, 0x1F83D9AB, 0x5BE0CD19,
    ];

    /// <summary>
    /// The message words are reordered by this table after each round, so each of the seven rounds
    /// mixes them in a different order.
    /// </summary>
    private static readonly int[] MessagePermutation = [2, 6, 3, 10, 7, 0, 4, 13, 1, 11, 12, 5, 9, 14, 15, 8];

    private const int BlockLength = 64;
    private const int ChunkLength = 1024;
    /// <summary>
    /// Domain-separation bits, ORed into state word 15, that distinguish the first and last block
    /// of a chunk, parent nodes and the root output.
    /// </summary>
    private const uint FlagChunkStart = 1 << 0;
    private const uint FlagChunkEnd = 1 << 1;
    private const uint FlagParent = 1 << 2;
    private const uint FlagRoot = 1 << 3;

    /// <summary>整个文件的 BLAKE3 摘要（32 字节）。</summary>
    internal static byte[] HashFile(string path) => Hash(File.ReadAllBytes(path));

    /// <summary>文件摘要的前 16 个十六进制字符（小写），用于发布列表里的核对显示。</summary>
    internal static string FilePrefix16(string path) => Convert.ToHexString(HashFile(path))[..16].ToLowerInvariant();

    /// <summary>字节序列的 BLAKE3 摘要。</summary>
    internal static byte[] Hash(ReadOnlySpan<byte> input)
    {
        // The chunk count is rounded up with a minimum of one. Every chunk but the last is
        // therefore a full 1024 bytes and merged eagerly, while the last chunk is never empty
        // unless the input is. For example, 2048 bytes gives one full chunk plus a 1024-byte last
        // chunk.
        int length = Math.Max(1, (input.Length + ChunkLength - 1) / ChunkLength);
        int fullChunks = length - 1;
        List<uint[]> stack = [];

        for (int chunk = 0; chunk < fullChunks; chunk++)
        {
            var chunkData = input.Slice(chunk * ChunkLength, ChunkLength);
            uint[] cv = ChunkChainingValue(chunkData, (ulong)chunk, out _);
            int total = chunk + 1;
            // The number of trailing zero bits of the chunk count decides how many merges happen.
            // For example, after chunk 1 (count 2), c0 and c1 become one parent. After chunk 2
            // (count 3), nothing merges and the stack is [p01, c2].
            while ((total & 1) == 0 && stack.Count > 0)
            {
                uint[] right = cv;
                uint[] left = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                cv = ParentChainingValue(left, right);
                total >>= 1;
            }
            stack.Add(cv);
        }

        int lastChunkOffset = fullChunks * ChunkLength;
        var lastChunk = input[lastChunkOffset..];
        var output = ChunkNode(lastChunk, (ulong)fullChunks);
        // The stack is folded right to left onto the last chunk. With [p01, c2] and last chunk c3,
        // that gives parent(c2, c3) and then parent(p01, …), whose deferred NodeOutput becomes the
        // root.
        while (stack.Count > 0)
        {
            uint[] left = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            output = ParentNode(left, output.ChainingValue());
        }
        // A single-chunk input never enters the loop, so its root is the chunk's last block
        // compressed with CHUNK_START/CHUNK_END plus ROOT.
        return output.RootBytes();
    }

    private static uint[] ChunkChainingValue(ReadOnlySpan<byte> chunk, ulong counter, out NodeOutput last)
    {
        uint[] cv = (uint[])IV.Clone();
        int blocks = Math.Max(1, (chunk.Length + BlockLength - 1) / BlockLength);
        for (int block = 0; block < blocks; block++)
        {
            uint[] words = BlockWords(chunk, block, out int blockLength);
            uint flags = (block == 0 ? FlagChunkStart : 0u) | (block == blocks - 1 ? FlagChunkEnd : 0u);
            if (block == blocks - 1)
            {
                // The chaining value from before the last block is captured, so the last
                // compression can be repeated later with the ROOT flag or used as an ordinary
                // chaining value.
                last = new NodeOutput(cv, words, blockLength, flags, counter);
                return Compress(cv, words, counter, blockLength, flags)[..8];
            }
            cv = Compress(cv, words, counter, blockLength, flags)[..8];
        }

        last = new NodeOutput(cv, new uint[16], 0, FlagChunkEnd, counter);
        return cv;
    }

    private static NodeOutput ChunkNode(ReadOnlySpan<byte> chunk, ulong counter)
    {
        ChunkChainingValue(chunk, counter, out NodeOutput node);
        return node;
    }

    private static uint[] ParentChainingValue(uint[] left, uint[] right)
    {
        uint[] words = new uint[16];
        Array.Copy(left, 0, words, 0, 8);
        Array.Copy(right, 0, words, 8, 8);
        // Parent nodes start from the IV, with counter 0 and a full 64-byte length; only the first
        // 8 output words are kept as the chaining value.
        return Compress(IV, words, 0, BlockLength, FlagParent)[..8];
    }

    private static NodeOutput ParentNode(uint[] left, uint[] right)
    {
        uint[] words = new uint[16];
        Array.Copy(left, 0, words, 0, 8);
        Array.Copy(right, 0, words, 8, 8);
        return new NodeOutput(IV, words, BlockLength, FlagParent);
    }

    private static uint[] BlockWords(ReadOnlySpan<byte> chunk, int block, out int length)
    {
        int offset = block * BlockLength;
        // The final block may be short: the tail is zero-padded, and its real byte count goes into
        // the state as the block length.
        length = Math.Min(BlockLength, chunk.Length - offset);
        uint[] words = new uint[16];
        Span<byte> bytes = stackalloc byte[BlockLength];
        bytes.Clear();
        chunk.Slice(offset, length).CopyTo(bytes);
        for (int i = 0; i < 16; i++)
        {
            words[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(4 * i)..]);
        }
        return words;
    }

    private static uint[] Compress(uint[] cv, uint[] blockWords, ulong counter, int blockLength, uint flags)
    {
        // The state holds the chaining value, the first four IV words, the 64-bit counter split
        // into low and high words, the block length and the flags.
        var state = new[]
        {
            cv[0], cv[1], cv[2], cv[3], cv[4], cv[5], cv[6], cv[7],
            IV[0], IV[1], IV[2], IV[3],
            (uint)counter, (uint)(counter >> 32), (uint)blockLength, flags,
        };
        var block = (uint[])blockWords.Clone();
        for (int round = 0; round < 7; round++)
        {
            // Four column mixes followed by four diagonal mixes, each consuming two message words.
            Mix(state, 0, 4, 8, 12, block[0], block[1]);
            Mix(state, 1, 5, 9, 13, block[2], block[3]);
            Mix(state, 2, 6, 10, 14, block[4], block[5]);
            Mix(state, 3, 7, 11, 15, block[6], block[7]);
            Mix(state, 0, 5, 10, 15, block[8], block[9]);
            Mix(state, 1, 6, 11, 12, block[10], block[11]);
            Mix(state, 2, 7, 8, 13, block[12], block[13]);
            Mix(state, 3, 4, 9, 14, block[14], block[15]);

            var permuted = new uint[16];
            for (int i = 0; i < 16; i++)
            {
                permuted[i] = block[MessagePermutation[i]];
            }
            block = permuted;
        }

        var output = new uint[16];
        for (int i = 0; i < 8; i++)
        {
            // Only words 0 to 7 are used by this class, either as chaining values or as the 32
            // root bytes.
            output[i] = state[i] ^ state[i + 8];
            output[i + 8] = state[i + 8] ^ cv[i];
        }
        return output;
    }

    private static void Mix(uint[] state, int a, int b, int c, int d, uint x, uint y)
    {
        state[a] = state[a] + state[b] + x;
        state[d] = RotateRight(state[d] ^ state[a], 16);
        state[c] += state[d];
        state[b] = RotateRight(state[b] ^ state[c], 12);

        state[a] = state[a] + state[b] + y;
        state[d] = RotateRight(state[d] ^ state[a], 8);
        state[c] += state[d];
        state[b] = RotateRight(state[b] ^ state[c], 7);
    }

    private static uint RotateRight(uint value, int shift) => (value >> shift) | (value << (32 - shift));

    private readonly record struct NodeOutput(uint[] Cv, uint[] Words, int Length, uint Flags, ulong Counter = 0)
    {
        internal byte[] RootBytes()
        {
            // The root always uses counter 0 and adds FlagRoot to the node's own flags, so a
            // root-level chunk keeps its CHUNK_START/CHUNK_END bits.
            var words = Compress(Cv, Words, 0, Length, Flags | FlagRoot);
            var output = new byte[32];
            for (int i = 0; i < 8; i++)
            {
                // Words are written little-endian, giving the 32-byte digest in standard BLAKE3
                // byte order.
                BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(i * 4, 4), words[i]);
            }
            return output;
        }

        internal uint[] ChainingValue() => Compress(Cv, Words, Counter, Length, Flags)[..8];
    }
}
