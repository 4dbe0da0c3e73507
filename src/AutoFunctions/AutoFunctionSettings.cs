/*
 * Holds the stored choices for one auto function: which definition it uses, its run mode and an
 * optional selected tile list. The three fields carry the DataMember attributes, and the
 * properties wrap them and raise PropertyChanged only when a value actually changes. CopyFrom and
 * Clone move values without raising events, while Clear goes through the setters so listeners hear
 * each reset.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
  /// <summary>
  /// IsReference keeps object identity during serialization, so one instance referenced from
  /// several places is written once and restored as one object.
  /// </summary>
  [DataContract(IsReference = true)]
  public class AutoFunctionSettings : IAutoFunctionSettings, INotifyPropertyChanged
  {
    public Guid AutoFunctionDefinitionGuid
    {
      get => autoFunctionDefinitionGuid;

      set
      {
        if (autoFunctionDefinitionGuid != value)
        {
          autoFunctionDefinitionGuid = value;
          OnPropertyChanged();
        }
      }
    }

    public AutoFunctionMode Mode
    {
      get => mode;

      set
      {
        if (mode != value)
        {
          mode = value;
          OnPropertyChanged();
        }
      }
    }

    public Guid? SelectedTileListGuid
    {
      get => selectedTileListGuid;

      set
      {
        if (selectedTileListGuid != value)
        {
          selectedTileListGuid = value;
          OnPropertyChanged();
        }
      }
    }

    [DataMember]
    private Guid autoFunctionDefinitionGuid;

    [DataMember]
    private AutoFunctionMode mode;

    [DataMember]
    private Guid? selectedTileListGuid;

    /// <summary>
    /// Defaults are mode None and an empty definition guid; the tile list guid stays null.
    /// </summary>
    public AutoFunctionSettings()
    {
      mode = AutoFunctionMode.None;
      autoFunctionDefinitionGuid = Guid.Empty;
    }

    /// <summary>
    /// Member wise copy without references.
    /// Changes the field values without invoking PropertyChanged.
    /// </summary>
    public virtual void CopyFrom(IAutoFunctionSettings other)
    {
      mode = other.Mode;
      autoFunctionDefinitionGuid = other.AutoFunctionDefinitionGuid;
      selectedTileListGuid = other.SelectedTileListGuid;
    }

    public IAutoFunctionSettings Clone()
    {
      // The clone starts from constructor defaults and is then overwritten field by field, so it
      // raises no change events and starts with no subscribers.
      var clone = new AutoFunctionSettings();
      clone.CopyFrom(this);
      return clone;
    }

    public void Clear()
    {
      // Goes through the setters, so only properties whose value differs raise PropertyChanged.
      Mode = AutoFunctionMode.None;
      AutoFunctionDefinitionGuid = Guid.Empty;
      SelectedTileListGuid = null;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
