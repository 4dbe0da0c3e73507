/*
 * Keeps alignment corrections keyed by a data-contract key type in a dictionary and raises
 * EntryChanged after each key is added, updated, removed, cleared or touched by a load. Every
 * mutator changes the dictionary first and notifies afterwards, so handlers read the new state.
 * Save and Load persist the whole dictionary to the path given at construction or to an explicit
 * path. Load swaps in the file's content only when deserialization yields a non-null dictionary.
 * After a swap it reports both the loaded keys and the old keys that disappeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Maps.Common.Utils;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public class AlignmentCorrectionsLookupTable<TKey>
        : IAlignmentCorrectionsLookupTable<TKey>
        where TKey : struct, IAlignmentCorrectionKey
    {
        /// <summary>
        /// The only data member, so it is the whole serialized form of this class; StorageLocation
        /// is not a data member and is not part of that form.
        /// </summary>
        [DataMember]
        private Dictionary<TKey, AlignmentCorrection> table;

        public AlignmentCorrectionsLookupTable(string storageLocation)
        {
            // Runs before anything else, so a key type without DataContractAttribute fails here
            // with NotSupportedException and no instance is created.
            ThrowIfKeyNotDataContractable();

            table = new Dictionary<TKey, AlignmentCorrection>();
            StorageLocation = storageLocation;
        }

        private void ThrowIfKeyNotDataContractable()
        {
            // Attributes found through inheritance count as well.
            if (!typeof(TKey).GetCustomAttributes(typeof(DataContractAttribute), inherit: true).Any())
            {
                throw new NotSupportedException(Properties.Resources.AlignmentCorrectionsLookupTable_ThrowIfKeyNotDataContractable_KeyTypeNotSupportingDataContract);
            }
        }

        public event EventHandler<AlignmentCorrectionChangedEventArgs<TKey>>? EntryChanged;

        /// <summary>
        /// Only raised after the dictionary already reflects the change; it carries just the key,
        /// not the old or new value.
        /// </summary>
        private void OnEntryChanged(TKey key)
        {
            EntryChanged?.Invoke(this, new AlignmentCorrectionChangedEventArgs<TKey>(key));
        }


        public string StorageLocation { get; }


        public int Count => table.Count;

        public bool Contains(TKey key)
        {
            return table.ContainsKey(key);
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException carrying the key's text, so callers that may
        /// miss use Contains first.
        /// </summary>
        public AlignmentCorrection Get(TKey key)
        {
            if (!table.TryGetValue(key, out AlignmentCorrection value))
            {
                throw new KeyNotFoundException(key.ToString());
            }

            return value;
        }

        public void Add(TKey key, AlignmentCorrection correction)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, before any event is
            // raised.
            table.Add(key, correction);
            OnEntryChanged(key);
        }

        /// <summary>
        /// Items are added one by one, so a duplicate partway through leaves the earlier items
        /// added and already reported.
        /// </summary>
        public void AddRange(IEnumerable<KeyValuePair<TKey, AlignmentCorrection>> range)
        {
            foreach (KeyValuePair<TKey, AlignmentCorrection> item in range)
            {
                Add(item.Key, item.Value);
            }
        }

        public void Remove(TKey key)
        {
            // Remove fails with KeyNotFoundException on an absent key and raises an event only
            // after a real removal.
            if (!table.Remove(key))
            {
                throw new KeyNotFoundException(key.ToString());
            }

            OnEntryChanged(key);
        }

        public void Update(TKey key, AlignmentCorrection updatedCorrection)
        {
            // Update only replaces existing entries; new keys must go through Add.
            if (!table.ContainsKey(key))
            {
                throw new KeyNotFoundException(key.ToString());
            }
            table[key] = updatedCorrection;
            OnEntryChanged(key);
        }

        public void ClearAll()
        {
            // The keys are copied before clearing so each can still be reported afterwards; an
            // empty table raises no events.
            TKey[] oldKeys = table.Keys.ToArray();
            table.Clear();
            foreach (TKey oldKey in oldKeys)
            {
                OnEntryChanged(oldKey);
            }
        }

        public IEnumerable<KeyValuePair<TKey, AlignmentCorrection>> GetAll()
        {
            // Ordered with TKey's default comparer and evaluated lazily, so it reflects the
            // dictionary at enumeration time.
            return table.OrderBy(x => x.Key);
        }

        public IEnumerable<TKey> GetAllKeys()
        {
            // Unlike GetAll, this returns a sorted snapshot that later changes to the table do not
            // affect.
            List<TKey> sortedKeys = table.Keys.ToList();
            sortedKeys.Sort();
            return sortedKeys;
        }


        public void Save()
        {
            Save(StorageLocation);
        }

        public void Save(string path)
        {
            // The table is serialized in memory first, so a failing serialization leaves an
            // existing file untouched.
            using (var stream = new System.IO.MemoryStream())
            {
                Maps.Common.Utils.DataContractSerializer.Serialize(stream, table, false);
                // WriteAllBytes replaces any existing file at the path.
                System.IO.File.WriteAllBytes(path, stream.ToArray());
            }
        }

        public bool Load()
        {
            return Load(StorageLocation);
        }

        public bool Load(string path)
        {
            // A missing file returns false with the table and its events untouched.
            if (!System.IO.File.Exists(path))
            {
                return false;
            }

            // Held both to restore on a failed load and to find keys the load removed.
            Dictionary<TKey, AlignmentCorrection>? oldTable = table;

            using (var stream = System.IO.File.Open(path, System.IO.FileMode.Open))
            {
                // If Deserialize throws, the assignment never happens and the previous table stays
                // in place.
                table = Maps.Common.Utils.DataContractSerializer.Deserialize<Dictionary<TKey, AlignmentCorrection>>(stream);
            }

            if (table == null)
            {
                // Loading the table from the file was not possible.
                // Reset the table to its old content and keep it that way ...
                table = oldTable;

                // ... and indicate that to the caller.
                Log.Info(this, string.Format(Properties.Resources.AlignmentCorrectionsLookupTable_Load_AlignmentCorrectionFileFoundButNotLoaded, System.IO.Path.GetFileName(path)));
                return false;
            }

            Log.Info(this, string.Format(Properties.Resources.AlignmentCorrectionsLookupTable_Load_AlignmentCorrectionFileFoundAndLoaded, System.IO.Path.GetFileName(path), table.Count));

            // Indicate that all entries were changed.
            foreach (KeyValuePair<TKey, AlignmentCorrection> entry in table)
            {
                // Every loaded key is reported, even when its value matches the old one.
                OnEntryChanged(entry.Key);
            }

            // Indicate that entries that were deleted during Load too,
            // because they are no longer in the table.
            if (oldTable != null)
            {
                // Keys in both tables were already reported above, so only dropped keys fire here;
                // old {A, B} and file {B, C} give events for B, C, then A.
                foreach (var oldEntry in oldTable)
                {
                    if (!table.ContainsKey(oldEntry.Key))
                    {
                        OnEntryChanged(oldEntry.Key);
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Clones the alignment correction lookup table, making a shallow copy of
        /// its lookup table entries and copying the rest of the properties as-is.
        /// </summary>
        public IAlignmentCorrectionsLookupTable<TKey> Clone()
        {
            // Entries go straight into the new dictionary, so the clone raises no events; it
            // starts with no EntryChanged subscribers.
            var newTable = new AlignmentCorrectionsLookupTable<TKey>(StorageLocation);

            foreach (KeyValuePair<TKey, AlignmentCorrection> entry in table)
            {
                newTable.table.Add(entry.Key, entry.Value);
            }

            return newTable;
        }
    }
}
