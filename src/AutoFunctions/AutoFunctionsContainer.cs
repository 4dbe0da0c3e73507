/*
 * Wraps one set of TEM acquisition parameters and exposes its auto function list, selected tile
 * lists and template settings, working on the objects the parameters return. On construction it
 * seeds default auto functions if the list is empty, then subscribes to the change events of each
 * auto function, each selected tile list and the template settings. Every change is passed on
 * twice: the acquisition parameters raise their own notification for the affected member, and the
 * container raises its own event. Adding, removing and resetting keep the subscriptions in step
 * with the list contents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
  /// <summary>
  /// This class encapsulated all AutoFunction data.
  /// </summary>
  public class AutoFunctionsContainer : IAutoFunctionsContainer, IAutoFunctionsCommonLists, INotifyPropertyChanged
  {
    public ITemAcquisitionParameters AcquisitionParameters { get; }
    public IList<IAutoFunction> AutoFunctions { get; }
    public IList<ISelectedTileList> AutoFunctionSelectedTileLists { get; }
    public IAutoFunctionTemplatesSettings AutoFunctionTemplatesSettings { get; set; }

    public AutoFunctionsContainer(ITemAcquisitionParameters acquisitionParameters)
    {
      AcquisitionParameters = acquisitionParameters;
      // These are taken from acquisitionParameters rather than created, so adds and removes here
      // act on whatever lists the parameters expose.
      AutoFunctions = acquisitionParameters.AutoFunctions;
      AutoFunctionSelectedTileLists = acquisitionParameters.AutoFunctionSelectedTileLists;
      AutoFunctionTemplatesSettings = acquisitionParameters.AutoFunctionTemplatesSettings;

      // Only an empty list is seeded; an existing list, such as one from loaded parameters, is
      // kept as it is.
      if (AutoFunctions.Count == 0)
      {
        InitializeAutoFunctions();
      }

      RegisterAutoFunctionsEvents();
      RegisterSelectedTileListsEvents();
      RegisterAutoFunctionTemplatesEvents();
    }

    /// <summary>
    /// Creates the initial list of AutoFunctions and sets all properties to their default values.
    /// </summary>
    private void InitializeAutoFunctions()
    {
      // Eucentric is added before focus, with OptiStem last, so this method fixes the list order.
      var autoFocusFunction = new AutoFunction(AutoFunctionHelper.AutoFocus, new AutoFunctionSettings());
      var autoEucentricFunction = new AutoFunction(AutoFunctionHelper.AutoEucentric, new AutoFunctionSettings());

      // AutoEucentricEnabled is compared with true, so both false and null give None; focus
      // becomes Local only when the focus method is AutoFocus.
      autoEucentricFunction.Settings.Mode = AcquisitionParameters.AutoEucentricEnabled == true ? AutoFunctionMode.Once : AutoFunctionMode.None;
      autoFocusFunction.Settings.Mode = AcquisitionParameters.FocusMethod == FocusMethod.AutoFocus ? AutoFunctionMode.Local : AutoFunctionMode.None;

      AutoFunctions.Add(autoEucentricFunction);
      AutoFunctions.Add(autoFocusFunction);

      // OptiStem is added only when the current TEM configuration enables it, and always with mode
      // None.
      if (TemConfiguration.Current.EnableOptiStem)
      {
        var optiStemFunction = new AutoFunction(AutoFunctionHelper.OptiStem, new AutoFunctionSettings()) { Settings = { Mode = AutoFunctionMode.None } };
        AutoFunctions.Add(optiStemFunction);
      }
    }

    public ISelectedTileList GetAutoFunctionSelectedTileList(Guid tileListGuid)
    {
      // Returns null when no list has that guid; if guids repeat, the first match wins.
      return AutoFunctionSelectedTileLists.FirstOrDefault(x => x.Guid == tileListGuid);
    }

    public void AddAutoFunctionSelectedTileList(ISelectedTileList tileList)
    {
      AutoFunctionSelectedTileLists.Add(tileList);
      // Subscribes the new list so that its later changes are forwarded; this method does not
      // announce the add itself.
      RegisterEvents(new[] { tileList }, AutoFunctionSelectedTileList_PropertyChanged);
    }

    /// <summary>
    /// Removes the selected tile list with the given guid and stops listening to its changes.
    /// </summary>
    public void RemoveAutoFunctionSelectedTileList(Guid tileListGuid)
    {
      var selectedTileList = GetAutoFunctionSelectedTileList(tileListGuid);

      if (selectedTileList != null)
      {
        // The handler is removed before the list is taken out, so the container stops forwarding
        // changes from an item it no longer holds.
        UnRegisterEvents(new[] { selectedTileList }, AutoFunctionSelectedTileList_PropertyChanged);

        AutoFunctionSelectedTileLists.Remove(selectedTileList);

        OnPropertyChanged(nameof(AutoFunctionSelectedTileLists));
      }
    }

    /// <summary>
    /// Clears de autofunction and autofunctonselectedtilelist containers and re-creates the initial lists
    /// </summary>
    public void ResetAutoFunctionsContainer()
    {
      // Handlers come off the current items before the lists are cleared, because afterwards those
      // items can no longer be reached to unsubscribe.
      UnRegisterAutoFunctionsEvents();
      UnRegisterSelectedTileListEvents();

      AutoFunctions.Clear();
      AutoFunctionSelectedTileLists.Clear();

      // The list was just cleared, so the defaults are always recreated here.
      InitializeAutoFunctions();

      // The tile lists are empty after the clear, so only the new auto functions need subscribing;
      // the template settings subscription is left untouched.
      RegisterAutoFunctionsEvents();

      OnPropertyChanged(nameof(AutoFunctions));
      OnPropertyChanged(nameof(AutoFunctionSelectedTileLists));
    }
    private void RegisterAutoFunctionsEvents()
    {
      RegisterEvents(AutoFunctions, AutoFunction_PropertyChanged);
    }

    private void RegisterSelectedTileListsEvents()
    {
      RegisterEvents(AutoFunctionSelectedTileLists, AutoFunctionSelectedTileList_PropertyChanged);
    }

    private void RegisterAutoFunctionTemplatesEvents()
    {
      // Binds to the instance present at construction; assigning a new object through the setter
      // does not move this handler.
      AutoFunctionTemplatesSettings.PropertyChanged += AutoFunctionTemplates_PropertyChanged;
    }

    private void UnRegisterAutoFunctionTemplatesEvents()
    {
      AutoFunctionTemplatesSettings.PropertyChanged -= AutoFunctionTemplates_PropertyChanged;
    }

    private void UnRegisterAutoFunctionsEvents()
    {
      UnRegisterEvents(AutoFunctions, AutoFunction_PropertyChanged);
    }

    private void UnRegisterSelectedTileListEvents()
    {
      UnRegisterEvents(AutoFunctionSelectedTileLists, AutoFunctionSelectedTileList_PropertyChanged);
    }

    /// <summary>
    /// IEnumerable covariance lets the typed lists pass here, given that their item types implement
    /// INotifyPropertyChanged.
    /// </summary>
    private void RegisterEvents(IEnumerable<INotifyPropertyChanged> items, PropertyChangedEventHandler handler)
    {
      foreach (var item in items)
      {
        item.PropertyChanged += handler;
      }
    }

    private void UnRegisterEvents(IEnumerable<INotifyPropertyChanged> items, PropertyChangedEventHandler handler)
    {
      foreach (var item in items)
      {
        item.PropertyChanged -= handler;
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private void AutoFunction_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      AcquisitionParameters.OnPropertyChanged(nameof(AcquisitionParameters.AutoFunctions));
      // For any auto function change, the container's event names AcquisitionParameters, not
      // AutoFunctions.
      OnPropertyChanged(nameof(AcquisitionParameters));
    }

    private void AutoFunctionSelectedTileList_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      AcquisitionParameters.OnPropertyChanged(nameof(AcquisitionParameters.AutoFunctionSelectedTileLists));

      OnPropertyChanged(nameof(AutoFunctionSelectedTileLists));
    }

    private void AutoFunctionTemplates_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      AcquisitionParameters.OnPropertyChanged(nameof(AcquisitionParameters.AutoFunctionTemplatesSettings));
      OnPropertyChanged(nameof(AutoFunctionTemplatesSettings));
    }
  }
}
