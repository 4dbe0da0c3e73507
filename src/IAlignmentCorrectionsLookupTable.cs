/*
 * Specifies a table that maps keys of type T, which are limited to alignment correction keys, to
 * AlignmentCorrection values. It offers single and bulk adds, update and removal, queries and a
 * change event for entries. It saves and loads either at StorageLocation or at an explicit path,
 * with both Load forms returning a bool, and it can be cloned.
 */
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAlignmentCorrectionsLookupTable<T> where T : IAlignmentCorrectionKey
    {
        event System.EventHandler<AlignmentCorrectionChangedEventArgs<T>> EntryChanged;

        int Count { get; }

        bool Contains(T key);

        AlignmentCorrection Get(T key);

        void Add(T key, AlignmentCorrection correction);

        void AddRange(IEnumerable<KeyValuePair<T, AlignmentCorrection>> range);

        void Remove(T key);

        void Update(T key, AlignmentCorrection updatedCorrection);

        void ClearAll();

        IEnumerable<KeyValuePair<T, AlignmentCorrection>> GetAll();

        IEnumerable<T> GetAllKeys();

        string StorageLocation { get; }
        
        void Save();

        void Save(string path);

        bool Load();

        bool Load(string path);

        IAlignmentCorrectionsLookupTable<T> Clone();
    }
}
