/*
 * Defines a disposable worker that turns one chunk request, given by item, chunk number and
 * selected tracks, into bytes.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Types;

namespace ValmeTec.Chunking
{
    public interface IChunkingBlade : IDisposable
    {
        /// <summary>
        /// Returns a byte stream for the specified chunk.
        /// </summary>
        byte[] GetChunkData(string itemId, long chunkNumber, Dictionary<TrackType, TrackModel> activeTracks);
    }
}
