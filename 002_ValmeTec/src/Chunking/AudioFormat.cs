/*
 * Declares the contracts behind chunk caching. A factory hands out blades that serve chunk
 * requests, and a suggestor lists chunk keys in priority order and signals when that list should
 * be fetched again. A provider supplies configuration as named values.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Types;
using ValmeTec.Utils;

namespace ValmeTec.Chunking
{
    #region Model Objects

    

   public enum AudioFormat
    {
        Ac3, Aac,
    }

    /// <summary>
    /// Callers pass the keys already cached. They take the returned keys front to back, so the
    /// order decides which chunks are fetched first.
    /// </summary>
    public interface IChunkCacheSuggestor
    {
        /// <summary>
        /// Will be fired whenever we want to suggest a cache change, e.g. if the user adds a new file or fast forwards
        /// </summary>
        event Action OnCacheSuggestionsChanged;

        /// <summary>
        /// Return a collection of chunk keys IN ORDER OF REQUIRED PRIORITY! Earlier chunks must be cached first, etc
        /// </summary>
        IEnumerable<ChunkKey> GetChunksNeededInCache(List<ChunkKey> alreadyCachedChunks);
    }

    public interface IChunkConfigurationProvider
    {
        /// <summary>
        /// Get all of the configuration values
        /// </summary>
        Dictionary<string, object> ChunkConfiguration { get; }
    }

    #endregion
}
