// Stand-in for the host application's plug-in API: event arguments, enums and small value types of Maps.Plugins.Interfaces.
using System;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    /// <summary>The stage moved.</summary>
    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Position newPosition)
        {
            NewPosition = newPosition;
        }

        public Position NewPosition { get; }
    }

    /// <summary>The horizontal field width of the microscope changed.</summary>
    public class HfwChangedEventArgs : EventArgs
    {
        public HfwChangedEventArgs(Length hfw)
        {
            Hfw = hfw;
        }

        public Length Hfw { get; }
    }

    /// <summary>Something happened to a layer.</summary>
    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }

    /// <summary>Something happened to a tile layer.</summary>
    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }
    }

    /// <summary>A tile layer's rows or columns changed.</summary>
    public class TileLayerResizedEventArgs : EventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer tileLayer, uint oldRows, uint oldColumns)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }
    }

    /// <summary>A tile layer's outline colour changed.</summary>
    public class OutlineEventArgs : EventArgs
    {
        public OutlineEventArgs(ITileLayer tileLayer, System.Drawing.Color color)
        {
            TileLayer = tileLayer;
            Color = color;
        }

        public ITileLayer TileLayer { get; }

        public System.Drawing.Color Color { get; }
    }

    /// <summary>A post-acquisition action of a plug-in was switched on or off.</summary>
    public class PostAcquisitionEventArgs : EventArgs
    {
        public PostAcquisitionEventArgs(string name, Guid pluginGuid)
        {
            Name = name;
            PluginGuid = pluginGuid;
        }

        public string Name { get; }

        public Guid PluginGuid { get; }
    }

    /// <summary>State of the connection to the microscope.</summary>
    public enum MicroscopeConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
    }

    /// <summary>A status message of the microscope shown by the host.</summary>
    public class MicroscopeMessage
    {
        public string Text { get; }

        public override string ToString() => Text;
    }

    /// <summary>The alignment tools of the host.</summary>
    public enum AlignmentType
    {
        StageCalibration,
        LayerRegistration,
    }

    /// <summary>The area a new tile layer covers, as the user drew it.</summary>
    public class PreviewTileLayerCreationParameters
    {
        public PreviewTileLayerCreationParameters(LengthValue x, LengthValue y, AngleValue layerRotation, LengthValue width, LengthValue height, AngleValue stageRotation)
        {
            X = x;
            Y = y;
            LayerRotation = layerRotation;
            Width = width;
            Height = height;
            StageRotation = stageRotation;
        }

        public LengthValue X { get; }

        public LengthValue Y { get; }

        public AngleValue LayerRotation { get; }

        public LengthValue Width { get; }

        public LengthValue Height { get; }

        public AngleValue StageRotation { get; }
    }
}
