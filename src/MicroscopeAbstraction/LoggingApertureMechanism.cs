/*
 * Drives one aperture mechanism to a requested diameter and exposes its apertures, state and
 * selection through logged calls. SelectApertureWithDiameter stores the target in apertureToUse,
 * subscribes to the device's state-changed event and issues a first command. Each later state
 * change reaches the handler, which either signals the ManualResetEventSlim once the target state
 * is reached or issues the next command through GetApertureReady. The caller blocks on that event
 * for up to 10 seconds; the finally block then unsubscribes, disposes the event and clears the
 * target. Both fields are shared by the caller and the handler and hold one selection at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingApertureMechanism : AbstractionBase
    {
        private readonly Common.Omp.Interface.IApertureMechanism apertureMechanism;
        /// <summary>
        /// Target of the running selection; it is null at other times, and then the handler ignores
        /// events.
        /// </summary>
        private LoggingAperture apertureToUse;
        private ManualResetEventSlim mre;
        private readonly LoggingApertureMechanism.EmptyAperture emptyAperture;

        public LoggingApertureMechanism(Common.Omp.Interface.IApertureMechanism apertureMechanism)
        {
            this.apertureMechanism = apertureMechanism;
            this.emptyAperture = new LoggingApertureMechanism.EmptyAperture();
        }

        /// <summary>
        /// Each read queries the device and builds new wrappers with the "None" entry of diameter 0
        /// placed first, so a request for diameter 0 always finds a match.
        /// </summary>
        public IList<LoggingAperture> Apertures => CallFunc(nameof(Apertures),
            (() => this.apertureMechanism.Apertures.Select<Common.Omp.Interface.IAperture, LoggingAperture>(
                aperture =>
                    new LoggingAperture(aperture)).Prepend<LoggingAperture>(
                new LoggingAperture(this.emptyAperture)).ToList<LoggingAperture>()));

        public ApertureMechanismId Id => (ApertureMechanismId) this.apertureMechanism.Id;

        public void SelectApertureWithDiameter(double diameter)
        {
            // Uses exact double comparison, so 0.5 does not match 0.50001. A diameter with no
            // match returns silently without touching the device.
            LoggingAperture apertureWithDiameter =
                this.Apertures.FirstOrDefault<LoggingAperture>(x => x.Diameter.Equals(diameter));
            if (apertureWithDiameter == null)
                return;
            // Subscribing before the first command ensures that a state change caused by that
            // command reaches the handler.
            this.mre = new ManualResetEventSlim(false);
            this.apertureMechanism.ApertureMechanismStateChanged += new EventHandler<Rendario.Applications.Common.Omp.Interface.ApertureMechanismStateChangedEventArgs>(this.ApertureMechanism_ApertureMechanismStateChanged);
            try
            {
                if (apertureWithDiameter.Diameter.Equals(0.0))
                {
                    this.apertureToUse = apertureWithDiameter;
                    this.DisableAperture();
                    // Waits only when the change is still pending. Wait returns after at most 10
                    // seconds and its result is not checked, so a timeout ends the method
                    // normally.
                    if (this.ApertureMechanismState !=
                        MicroscopeAbstraction.ApertureMechanismState.Disabled)
                        this.mre.Wait(10000);
                }
                else
                {
                    try
                    {
                        this.GetApertureReady(apertureWithDiameter);
                    }
                    catch (ApertureMechanismException ex)
                    {
                        throw new ApertureMechanismException(
                            "Failed to set C2 aperture to specified diameter.");
                    }

                    // Blocks while the handler steps the mechanism on from one state change to the
                    // next, until the handler sets the event or 10 seconds pass.
                    this.mre.Wait(10000);
                }
            }
            catch (Exception ex)
            {
                Maps.LoggingService.Log.Error(this, "Aperture insertion failed", ex,
                    nameof(SelectApertureWithDiameter), Array.Empty<object>());
                throw;
            }
            finally
            {
                // A new delegate for the same method and instance compares equal, so this removes
                // the earlier subscription.
                this.apertureMechanism.ApertureMechanismStateChanged -= new EventHandler<Rendario.Applications.Common.Omp.Interface.ApertureMechanismStateChangedEventArgs>(this.ApertureMechanism_ApertureMechanismStateChanged);
                this.mre.Dispose();
                this.apertureToUse = null;
            }
        }

        /// <summary>
        /// Issues at most one command for the current state: Disabled enables, Retracted inserts
        /// and Arbitrary selects the target. Inserted either signals completion when the selected
        /// diameter already matches or selects the target. Any other state does nothing and waits
        /// for the next event.
        /// </summary>
        private void GetApertureReady(LoggingAperture aperture)
        {
            if (this.apertureToUse == null)
                this.apertureToUse = aperture;
            switch (this.ApertureMechanismState)
            {
                case MicroscopeAbstraction.ApertureMechanismState.Disabled:
                    CallAction("ApertureMechanism.Enable",
                        () => this.apertureMechanism.Enable());
                    break;
                case MicroscopeAbstraction.ApertureMechanismState.Retracted:
                    CallAction("ApertureMechanism.Insert",
                        () => this.apertureMechanism.Insert());
                    break;
                case MicroscopeAbstraction.ApertureMechanismState.Arbitrary:
                    // Device apertures are matched on the target's name because the wrapper is not
                    // a device object; First throws InvalidOperationException when no name
                    // matches.
                    CallAction("ApertureMechanism.SelectAperture",
                        () => this.apertureMechanism.SelectAperture(
                            this.apertureMechanism.Apertures.First<Common.Omp.Interface.IAperture>(
                                a =>
                                    a.Name == this.apertureToUse.Name)));
                    break;
                case MicroscopeAbstraction.ApertureMechanismState.Inserted:
                    if (this.SelectedAperture.Diameter.Equals(this.apertureToUse.Diameter))
                        this.mre.Set();
                    else
                        CallAction("ApertureMechanism.SelectAperture",
                            () => this.apertureMechanism.SelectAperture(
                                this.apertureMechanism.Apertures.First<Common.Omp.Interface.IAperture>(
                                    a =>
                                        a.Name == this.apertureToUse.Name)));
                    break;
            }
        }

        private void DisableAperture()
        {
            if (this.ApertureMechanismState == MicroscopeAbstraction.ApertureMechanismState.Disabled)
                return;
            CallAction("ApertureMechanism.Disable",
                () => this.apertureMechanism.Disable());
        }

        public LoggingAperture SelectedAperture => new LoggingAperture(CallFunc(nameof(SelectedAperture),
            (() => this.apertureMechanism.SelectedAperture)));

        /// <summary>
        /// The cast maps the device enum onto the local enum by numeric value.
        /// </summary>
        public MicroscopeAbstraction.ApertureMechanismState ApertureMechanismState =>
            CallFunc(nameof(ApertureMechanismState), () => (MicroscopeAbstraction.ApertureMechanismState) this.apertureMechanism.State);

        /// <summary>
        /// Acts only on C2 events during a selection. For diameter 0, a Disabled or Retracted state
        /// completes it; otherwise only Inserted with the target diameter does, and any other state
        /// triggers the next step. Exceptions from that step are logged rather than thrown, so they
        /// do not reach the code that raised the event.
        /// </summary>
        private void ApertureMechanism_ApertureMechanismStateChanged(
            object sender,
            Rendario.Applications.Common.Omp.Interface.ApertureMechanismStateChangedEventArgs e)
        {
            if (e.MechanismId != Rendario.Applications.Common.Omp.Interface.ApertureMechanismId.C2 || this.apertureToUse == null)
                return;
            if (e.State == Rendario.Applications.Common.Omp.Interface.ApertureMechanismState.Disabled && this.apertureToUse.Diameter.Equals(0.0) ||
                e.State == Rendario.Applications.Common.Omp.Interface.ApertureMechanismState.Retracted && this.apertureToUse.Diameter.Equals(0.0) ||
                e.State == Rendario.Applications.Common.Omp.Interface.ApertureMechanismState.Inserted && this.SelectedAperture.Diameter.Equals(this.apertureToUse.Diameter))
                this.mre.Set();
            else if (this.apertureToUse != null && !this.apertureToUse.Diameter.Equals(0.0))
            {
                try
                {
                    this.GetApertureReady(this.apertureToUse);
                }
                catch (Exception ex)
                {
                    Maps.LoggingService.Log.Error(this,
                        "Failed to set C2 aperture to specified diameter.", ex,
                        nameof(ApertureMechanism_ApertureMechanismStateChanged),
                        Array.Empty<object>());
                }
            }
        }

        /// <summary>
        /// Represents the "None" choice: diameter 0 and name "None", with every other property left
        /// at its default.
        /// </summary>
        private class EmptyAperture : Common.Omp.Interface.IAperture
        {
            public ApertureType Type { get; }

            public double Diameter => 0.0;

            public Vector ReferencePosition { get; }

            public Vector Offset { get; set; }
            public object IOMSource { get; }

            public string Name => "None";
        }
    }
}
