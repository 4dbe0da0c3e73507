/*
 * Supplies the allowed ranges for a tile layer's grid, overlap, tile width and stage origin. Most
 * bounds are fixed constants; the tile-count cap and the minimum overlap are read from appSettings
 * once in the constructor, with defaults of 10000 tiles and -10. The column and row caps are
 * derived by dividing the tile cap by the layer's current row or column count. For that reason the
 * instance subscribes to the layer's PropertyChanged and re-announces the opposite cap whenever
 * Rows or Columns changes. Changes are reported both through property-change notifications for
 * views and through the dedicated limit-changed events.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemTileLayerLimits : NotifyPropertyChanged, ITileLayerLimits
    {
        #region Public Members

        /// <summary>
        /// Each event starts with an empty handler, so the On...Changed helpers can invoke it
        /// without a null check even when nobody has subscribed.
        /// </summary>
        public event EventHandler TileHfwLimitsChanged = (a, b) => { };

        public event EventHandler ColumnsLimitsChanged = (a, b) => { };
        public event EventHandler OriginLimitsChanged = (a, b) => { };
        public event EventHandler OriginRLimitsChanged = (a, b) => { };
        public event EventHandler OriginTiltLimitsChanged = (a, b) => { };
        public event EventHandler OriginZLimitsChanged = (a, b) => { };
        public event EventHandler RowsLimitsChanged = (a, b) => { };

        #endregion

        #region Constructor

        public TemTileLayerLimits(ITileLayer layer)
        {
            this.layer = layer;
            // Needed because ColumnsMax and RowsMax read the layer's current Rows and Columns on
            // every get.
            layer.PropertyChanged += OnLayerOnPropertyChanged;

            InitTileMax();
            InitOverlapMin();
        }

        private void InitTileMax()
        {
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxTilesInTileSet"]))
            {
                // uint.Parse throws on a negative or non-numeric value, so a bad MaxTilesInTileSet
                // entry fails construction rather than falling back to the default.
                TilesMax = uint.Parse(ConfigurationManager.AppSettings["MaxTilesInTileSet"]);
            }
            else
            {
                // Used when the key is absent or empty; this cap also bounds ColumnsMax and
                // RowsMax through the divisions below.
                TilesMax = 10000;
            }
        }

        private void InitOverlapMin()
        {
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["TileOverlapMinimum"]))
            {
                // double.Parse uses the invariant culture, so the value is read with a dot as the
                // decimal separator regardless of the current culture.
                OverlapMin = double.Parse(ConfigurationManager.AppSettings["TileOverlapMinimum"], CultureInfo.InvariantCulture);
            }
            else
            {
                OverlapMin = -10;
            }
        }

        #endregion

        #region Properties

        // ReSharper disable once MemberCanBePrivate.Global (Needed for Views)
        public uint TilesMax
        {
            get { return tilesMax; }
            private set
            {
                // Skipping equal values avoids raising notifications and events when nothing
                // changed. On the first assignment from InitTileMax the field is still 0, so any
                // nonzero cap is announced.
                if (value == tilesMax)
                {
                    return;
                }

                tilesMax = value;
                OnPropertyChanged("TilesMax"); // due to <DependsOn> relation with TilesMax in Views
                OnPropertyChanged("ColumnsMax"); // due to <DependsOn> relation with TilesMax in Views
                OnPropertyChanged("RowsMax"); // due to <DependsOn> relation with TilesMax in Views

                OnColumnsLimitsChanged();
                OnRowsLimitsChanged();
            }
        }

        public uint ColumnsMax
        {
            // Integer division rounds down: with a cap of 10000 tiles and 30 rows, at most 333
            // columns are allowed, giving 9990 tiles.
            get { return TilesMax / layer.Rows; }
        }

        public uint ColumnsMin
        {
            get { return 1; }
        }

        public uint RowsMax
        {
            // Mirror of ColumnsMax: with 10000 tiles and 40 columns, at most 250 rows are allowed.
            get { return TilesMax / layer.Columns; }
        }

        public uint RowsMin
        {
            get { return 1; }
        }

        public double OverlapMax
        {
            get { return 0.8; } // not zero for us to give user more opportunities to try finding out why his acquired tile set does not look as desired.
        }

        public double OverlapMin
        {
            get { return overlapMin; }
            private set
            {
                // Equals is used so that NaN compares equal to NaN, which == would not do.
                if (value.Equals(overlapMin))
                {
                    return;
                }
                overlapMin = value;
                OnPropertyChanged("OverlapMin");
            }
        }

        public Length TileHfwMax
        {
            get { return Length.FromMeters(1.0); }
        }

        public Length TileHfwMin
        {
            get { return Length.FromMeters(0.0); }
        }

        public Length OriginMax
        {
            get { return Length.FromMeters(0.09); }
        }

        // ReSharper disable once MemberCanBePrivate.Global (Used in View configs)
        public Length OriginMin
        {
            get { return Length.FromMeters(-0.09); }
        }

        public Angle OriginRMax
        {
            get { return Angle.FromDegrees(600.0); }
        }

        public Angle OriginRMin
        {
            get { return Angle.FromDegrees(-600.0); }
        }

        public Angle OriginTiltMax
        {
            get { return Angle.FromDegrees(60.0); }
        }

        public Angle OriginTiltMin
        {
            get { return Angle.FromDegrees(-10.0); }
        }

        public Length OriginZMax
        {
            get { return Length.FromMeters(0.02); }
        }

        public Length OriginZMin
        {
            get { return Length.FromMeters(0.0); }
        }

        #endregion

        #region Members

        private void OnTileHfwLimitsChanged()
        {
            TileHfwLimitsChanged(this, EventArgs.Empty);
        }

        private void OnColumnsLimitsChanged()
        {
            ColumnsLimitsChanged(this, EventArgs.Empty);
        }

        private void OnRowsLimitsChanged()
        {
            RowsLimitsChanged(this, EventArgs.Empty);
        }

        private void OnOriginLimitsChanged()
        {
            OriginLimitsChanged(this, EventArgs.Empty);
        }

        private void OnOriginZLimitsChanged()
        {
            OriginZLimitsChanged(this, EventArgs.Empty);
        }

        private void OnOriginRLimitsChanged()
        {
            OriginRLimitsChanged(this, EventArgs.Empty);
        }

        private void OnOriginTiltLimitsChanged()
        {
            OriginTiltLimitsChanged(this, EventArgs.Empty);
        }

        #endregion Members

        #region Private Methods

        void OnLayerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A change in Columns only alters RowsMax, and a change in Rows only alters
            // ColumnsMax, so each branch announces just the cap that depends on the changed count.
            if (args.PropertyName == "Columns")
            {
                OnPropertyChanged("RowsMax");
                OnRowsLimitsChanged();
            }
            else if (args.PropertyName == "Rows")
            {
                OnPropertyChanged("ColumnsMax");
                OnColumnsLimitsChanged();
            }
        }

        #endregion

        #region Private Members

        private readonly ITileLayer layer;
        private uint tilesMax;
        private double overlapMin;



        #endregion
    }
}
