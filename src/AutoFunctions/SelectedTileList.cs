/*
 * Keeps a named list of tile grid positions under a Guid and serializes it as a DataContract that
 * preserves object references. The add methods copy only the column and row of each ITile into a
 * new TileCoord, do not remove duplicates, and raise one SelectedTiles change per call. Init sets
 * the Guid, the name and a fresh empty list, and both the constructors and CopyFrom go through it.
 * DataContractSerializer does not run constructors, so after deserialization the fields come only
 * from the data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(TileCoord))]
    [DebuggerDisplay("List '{Name}', Guid = {Guid}")]
    public class SelectedTileList : ISelectedTileList, INotifyPropertyChanged
    {
        [DataMember]
        private string name;

        [DataMember]
        private Guid guid;

        [DataMember]
        private List<TileCoord> selectedTiles;


        public string Name
        {
            get => name;
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// There is no setter, so the Guid changes only when Init runs, either during construction
        /// or in CopyFrom.
        /// </summary>
        public Guid Guid => guid;

        /// <summary>
        /// Exposes the internal list itself through IEnumerable rather than a snapshot.
        /// </summary>
        public IEnumerable<TileCoord> SelectedTiles => selectedTiles;

        /// <summary>
        /// The parameterless form uses Guid.Empty and an empty name.
        /// </summary>
        public SelectedTileList() : this(Guid.Empty) { }
        public SelectedTileList(Guid guid, string name = "")
        {
            Init(guid, name);
        }

        public void AddTile(ITile tile)
        {
            var selectedTile = new TileCoord
            {
                Column = tile.Column,
                Row = tile.Row
            };

            selectedTiles.Add(selectedTile);
            OnPropertyChanged(nameof(SelectedTiles));
        }

        /// <summary>
        /// The notification is raised once after the loop, and it is raised even when the sequence
        /// is empty.
        /// </summary>
        public void AddTiles(IEnumerable<ITile> tiles)
        {
            foreach (var tile in tiles)
            {
                var selectedTile = new TileCoord
                {
                    Column = tile.Column,
                    Row = tile.Row
                };

                selectedTiles.Add(selectedTile);
            }

            OnPropertyChanged(nameof(SelectedTiles));
        }

        public void ClearTiles()
        {
            selectedTiles.Clear();
            OnPropertyChanged(nameof(SelectedTiles));
        }

        /// <summary>
        /// Init first replaces the list, so earlier tiles are dropped before the other list's
        /// TileCoord entries are appended. No PropertyChanged is raised here for the name or the
        /// tiles.
        /// </summary>
        public void CopyFrom(ISelectedTileList other)
        {
            Init(other.Guid, other.Name);
            foreach (var tile in other.SelectedTiles)
            {
                selectedTiles.Add(tile);
            }
        }

        private void Init(Guid guid, string name)
        {
            this.guid = guid;
            this.name = name;
            this.selectedTiles = new List<TileCoord>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
