/*
 * Reads a chunked binary scene file forward through a sliding window of at most
 * DESIRED_WINDOW_SIZE bytes, instead of loading the file whole. The constructor reads the 10-byte
 * file header, which holds the data model size and the version. Each read call first checks that
 * its bytes fit in the window and, if they don't, reloads the window from the current file
 * position. Callers walk the file with ReadHeader, then ReadSpecialHeader for the chunk type, then
 * ReadRawData, Skip or Move for the body. An optional handler is told whenever a read moves the
 * window.
 */
using System;
using System.IO;
using UnityEngine;

namespace XRTwin.Data.Binary
{
    public class BinaryExplorer : IDisposable
    {
        public class RequestSizeTooBigException : Exception
        {
            public RequestSizeTooBigException(int p_windowSize, uint p_amount) : base($"Asked {p_amount} amount of bytes but current buffer size is {p_windowSize}") {}
        }

        public const int HEADER_SIZE = 10;
        /// <summary>
        /// The upper bound for one window, in bytes. ReadRawData hands out a view into the window,
        /// so this also caps a single ReadRawData request.
        /// </summary>
        public static int DESIRED_WINDOW_SIZE = 50 * 1024 * 1024; /* 50Mo */

        private const int SIZE_OFFSET = 0;
        private const int MAJOR_OFFSET = 4;
        private const int MINOR_OFFSET = 6;
        private const int PATCH_OFFSET = 8;
        
        private readonly FileStream m_fileStream;
        private readonly Version m_version;
        private readonly uint m_hierarchySize;

        /// <summary>
        /// The shared window buffer. It is allocated on the first load only, and later windows are
        /// read into the same array, overwriting earlier bytes.
        /// </summary>
        private byte[] m_bufferContent;
        /// <summary>
        /// This is the read position inside the window. m_bufferSize is how many window bytes came
        /// from the file, and m_bufferFilePosition is the file offset of window byte 0.
        /// </summary>
        private uint m_bufferPosition;
        private uint m_bufferSize;
        private uint m_bufferFilePosition;

        // Debug //
        private bool m_hasDelegate;
        private WindowMovedHandler m_onWindowMoved;
        private ChunkHeader? m_lastHeader;
        private ISpecialHeader m_lastSpecialHeader;

        public uint FilePosition => (m_bufferFilePosition + m_bufferPosition);

        public uint FileSize => (uint) m_fileStream.Length;

        public ref byte[] Content => ref m_bufferContent;

        public uint DataModelSize => m_hierarchySize;

        public Version SceneVersion => m_version;
        
        public BinaryExplorer(string p_path, WindowMovedHandler p_onWindowMovedDelegate = null, bool p_loadWindow = true)
        {
            m_fileStream = File.OpenRead(p_path);

            m_hasDelegate = p_onWindowMovedDelegate != null;
            m_onWindowMoved = p_onWindowMovedDelegate;
            m_lastHeader = null;
            m_lastSpecialHeader = null;
            
            var headerBuffer = new byte[HEADER_SIZE];
            if (m_fileStream.Read(headerBuffer, 0, HEADER_SIZE) != HEADER_SIZE)
            {
                throw new Exception("File is smaller than header size.");
            }

            m_hierarchySize = BitConverter.ToUInt32(headerBuffer, SIZE_OFFSET);
            m_version = new Version(BitConverter.ToUInt16(headerBuffer, MAJOR_OFFSET), BitConverter.ToUInt16(headerBuffer, MINOR_OFFSET), BitConverter.ToUInt16(headerBuffer, PATCH_OFFSET));
            // When major, minor and patch all equal the low 16 bits of the data model size, the
            // version is treated as absent and SceneVersion is null. For example, size 65539 has
            // low bits 3, so version 3.3.3 would be dropped.
            var sizeLowBits = (ushort) m_hierarchySize;
            if (m_version.Major == sizeLowBits && m_version.Minor == sizeLowBits && m_version.Build == sizeLowBits)
            {
                m_version = null;
            }

            // The window starts right after the file header. With p_loadWindow false the buffer
            // stays empty, and the first read call loads it because m_bufferSize is still 0.
            m_bufferFilePosition = HEADER_SIZE;
            
            if (p_loadWindow) LoadWindow();
        }

        private void LoadWindow()
        {
            m_bufferPosition = 0;
            m_bufferFilePosition = (uint) m_fileStream.Position;
            // Takes up to DESIRED_WINDOW_SIZE bytes, or fewer near the end of the file. The buffer
            // is only created when it is empty, so its length is set by the first window.
            int remainingSize = (int) Math.Min(m_fileStream.Length - m_fileStream.Position, DESIRED_WINDOW_SIZE);
            if (m_bufferContent == null || m_bufferContent.Length == 0)
            {
                m_bufferContent = new byte[remainingSize];
            }

            m_bufferSize = (uint)m_fileStream.Read(m_bufferContent, 0, remainingSize);
        }

        /// <summary>
        /// Returns true only when the request doesn't fit in the window's remaining bytes, after
        /// reloading the window so it begins at the current file position. For example, with a
        /// 100-byte window, position 96 and a 6-byte request, the window is reloaded from its old
        /// start plus 96, and the position becomes 0.
        /// </summary>
        private bool TryRead(uint p_amount)
        {
            if (m_bufferPosition + p_amount > m_bufferSize)
            {
                m_fileStream.Position = m_bufferFilePosition + m_bufferPosition;
                LoadWindow();
                return true;
            }

            return false;
        }
        
        public ChunkHeader ReadHeader()
        {
            // The handler is called only after the window has actually moved, and only when one
            // was given.
            if (TryRead(ChunkHeader.HEADER_SIZE) && m_hasDelegate)
            {
                m_onWindowMoved($"ReadHeader({ChunkHeader.HEADER_SIZE}bytes)", null, null);
            }
            var result = ChunkHeader.Load(ref m_bufferContent, (int)m_bufferPosition);
            m_bufferPosition += ChunkHeader.HEADER_SIZE;

            m_lastHeader = result;
            // A new chunk header invalidates the previous special header, so handlers never get a
            // special header paired with the wrong chunk.
            m_lastSpecialHeader = null;
            return result;
        }

        public ISpecialHeader ReadSpecialHeader(ChunkHeader.ChunkType p_type)
        {
            ISpecialHeader result = null;
            // Only field, behaviour and entity chunks have a special header. Any other type reads
            // nothing and returns null.
            switch (p_type)
            {
                case ChunkHeader.ChunkType.FIELD:
                    if (TryRead(FieldSpecialHeader.SIZE) && m_hasDelegate)
                    {
                        m_onWindowMoved($"ReadSpecialHeader({FieldSpecialHeader.SIZE}bytes)", m_lastHeader, null);
                    }
                    result = new FieldSpecialHeader(ref m_bufferContent, (int)m_bufferPosition);
                    m_bufferPosition += FieldSpecialHeader.SIZE;
                    break;
                case ChunkHeader.ChunkType.BEHAVIOUR:
                    if (TryRead(BehaviourSpecialHeader.SIZE) && m_hasDelegate)
                    {
                        m_onWindowMoved($"ReadSpecialHeader({BehaviourSpecialHeader.SIZE}bytes)", m_lastHeader, null);
                    }
                    result = new BehaviourSpecialHeader(ref m_bufferContent, (int)m_bufferPosition);
                    m_bufferPosition += BehaviourSpecialHeader.SIZE;
                    break;
                case ChunkHeader.ChunkType.ENTITY:
                    if (TryRead(EntitySpecialHeader.SIZE) && m_hasDelegate)
                    {
                        m_onWindowMoved($"ReadSpecialHeader({EntitySpecialHeader.SIZE}bytes)", m_lastHeader, null);
                    }
                    result = new EntitySpecialHeader(ref m_bufferContent, (int)m_bufferPosition);
                    m_bufferPosition += EntitySpecialHeader.SIZE;
                    break;
            }

            m_lastSpecialHeader = result;
            return result;
        }

        /// <summary>
        /// The returned segment points into the shared window buffer, so its bytes are only valid
        /// until a later read reloads the window. Copy them out before reading further.
        /// </summary>
        public ArraySegment<byte> ReadRawData(uint p_amount)
        {
            if (TryRead(p_amount) && m_hasDelegate) 
            {
                m_onWindowMoved($"ReadRawData({p_amount}bytes)", m_lastHeader, m_lastSpecialHeader);
            }
            // A request larger than the window can never fit, so it fails even after the reload
            // attempt above.
            if (p_amount > DESIRED_WINDOW_SIZE)
            {
                throw new RequestSizeTooBigException(DESIRED_WINDOW_SIZE, p_amount);
            }
            // Only the first m_bufferSize bytes of the window hold data from the file.
            if (m_bufferPosition + p_amount > m_bufferSize)
            {
                throw new EndOfStreamException($"Asked {p_amount} amount of bytes but only {m_bufferSize - m_bufferPosition} remain in file");
            }
            var result = new ArraySegment<byte>(m_bufferContent, (int)m_bufferPosition, (int)p_amount);
            m_bufferPosition += p_amount;
            return result;
        }

        /// <summary>
        /// When p_amount exceeds what remains, the position may end up past the loaded bytes. The
        /// next read then sees its request doesn't fit and reloads from the right offset, because
        /// TryRead seeks to the window start plus the position.
        /// </summary>
        public void Skip(uint p_amount)
        {
            if (TryRead(p_amount) && m_hasDelegate)
            {
                m_onWindowMoved($"Skip({p_amount}bytes)", m_lastHeader, m_lastSpecialHeader);
            }
            m_bufferPosition += p_amount;
        }

        public bool Move(uint p_amount)
        {
            // Returns false without moving when the target lies past the end of the file. Unlike
            // Skip, it checks the file bounds before advancing.
            if (m_bufferFilePosition + m_bufferPosition + p_amount > m_fileStream.Length) return false;
            
            m_bufferPosition += p_amount;
            
            if (TryRead(p_amount) && m_hasDelegate) 
            {
                m_onWindowMoved($"Skip({p_amount}bytes)", m_lastHeader, m_lastSpecialHeader);
            }

            return true;
        }

        public void Dispose()
        {
            m_fileStream?.Dispose();
        }

        public delegate void WindowMovedHandler(string p_call, ChunkHeader? p_header, ISpecialHeader p_specialHeader);
    }
}
