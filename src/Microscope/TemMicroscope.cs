/*
 * Wraps the instrument reached through OmpFactory. The static constructor points the factory at
 * the configured implementation once. Each new instance reads the model and version only if the
 * instrument is running. Connect and Disconnect create and drop the stage, acquisition and vacuum
 * objects together. IsConnected is the shared gate: the Stage, Acquisition and Vacuum getters
 * throw while it is false, so Connect must succeed before any of them is read, and every change of
 * the flag raises IsConnectedChanged.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Logging;
using Log = Rendario.Logging.Log;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
    internal class TemMicroscope : TemAbstractionBase, ITemMicroscope
    {
        private bool isConnected;
        private TemStageBase stage;
        private TemAcquisition acquisition;
        private ITemVacuum vacuum;
        
        /// <summary>
        /// Runs once before the type is first used, so the factory's assembly name is set before
        /// any instance or static call reaches OmpFactory.Instrument.
        /// </summary>
        static TemMicroscope() {
            InitOmp();
        }

        public static bool CheckIfMicroscopeAvailable() {
            try {
                // Any exception while querying counts as not available and is logged as a warning
                // instead of propagating to the caller.
                return OmpFactory.Instrument.IsRunning;
            } catch (Exception e) {
                Log.Write(string.Format("Could not connect to the OMP {0}", e.Message), LogSeverity.Warning, "Developer2");
                return false;
            }
        }

        private static void InitOmp() {
            try {
                OmpFactory.OmpAssemblyName = TemConfiguration.Current.OmpImplementation;
                // Reading Instrument makes the factory create it now; failures are logged and
                // swallowed, so the static constructor does not throw from here.
                var _ = OmpFactory.Instrument;
            } catch (Exception e) {
                Log.Write("Could not initialize to the OMP", LogSeverity.Error, "Developer1", typeof(TemMicroscope).Name);
                Log.Write(e, LogSeverity.Error);
            }
        }

        public TemMicroscope() :base(typeof(TemMicroscope).Name){
            InitMicroscopeInfo();
        }

        public Version MicroscopeVersion { get; private set; }
        public string MicroscopeModel { get; private set; }
        /// <summary>
        /// Queries the instrument on every read; nothing is cached.
        /// </summary>
        public bool MicroscopeAvailable{get { return CheckIfMicroscopeAvailable(); }}

        #region from interface ITemMicroscope
        /// <summary>
        /// Starts with an empty handler, so the event is never null and OnIsConnectedChanged can
        /// invoke it without a null check.
        /// </summary>
        public event EventHandler IsConnectedChanged = new EventHandler((o, ea) => { });

        public bool IsConnected{ get { return isConnected; }
            private set {
                if (value != isConnected) {
                    isConnected = value;
                    OnIsConnectedChanged();
                }
            }
        }
        
        protected void OnIsConnectedChanged(){
            IsConnectedChanged(this, EventArgs.Empty);
        }

        public void Connect(){
            if (!CheckIfMicroscopeAvailable()){
                throw new InvalidOperationException("Cannot connect, the OMP is not in a running state");
            }

            // A second Connect while already connected does nothing, so the existing stage,
            // acquisition and vacuum objects are kept. The stage type is chosen from configuration
            // at connect time, not at construction.
            if (!IsConnected){
                if (TemConfiguration.Current.UseCorrectedStage){
                    stage = new TemCorrectedStage();
                }
                else{
                    stage = new TemSimpleStage();
                }
                acquisition = new TemAcquisition();
                vacuum = new TemVacuum();
                IsConnected = true;
            }
        }

        public void Disconnect(){
            if (IsConnected){
                // The flag is cleared first, so IsConnectedChanged handlers already see the
                // getters throwing while the objects are released; the instrument itself is
                // disposed last.
                IsConnected = false;
                stage = null;
                acquisition.Dispose();
                acquisition = null;
                vacuum = null;
                OmpFactory.DisposeInstrument();
            }
        }

        public ITemStage Stage{
            get{
                ThrowIfNotConnected();
                return stage;
            }
        }

        public ITemAcquisition Acquisition{
            get{
                ThrowIfNotConnected();
                return acquisition;
            }
        }

        public ITemVacuum Vacuum{
            get{
                ThrowIfNotConnected();
                return vacuum;
            }
        }
        #endregion //ITemMicroscope

        private void InitMicroscopeInfo() {
            // Defaults are set before probing, so if the instrument is not running or a read
            // fails, the properties stay at version 0.0 and "(unknown)".
            MicroscopeVersion=new Version();
            MicroscopeModel = "(unknown)";
            if (CheckIfMicroscopeAvailable()) {
                InitMicroscopeModel();
                InitMicroscopeVersion();
            }
        }

        private void InitMicroscopeVersion(){
            try {
                var strVersion = OmpFactory.Instrument.Configuration.ProductVersion;
                // Version parsing throws on a malformed string such as "abc", and the catch then
                // keeps the 0.0 default, while "1.2.3" gives Version 1.2.3.
                MicroscopeVersion=new Version(strVersion);
            } catch (Exception ex) {
                LogInfo(string.Format("Could not determine the TEM server version ({0})", ex));
            }
        }

        private void InitMicroscopeModel() {
            try {
                MicroscopeModel = OmpFactory.Instrument.Configuration.ProductFamily.ToString();
            } catch (Exception ex) {
                LogInfo(string.Format("Could not determine the TEM microscope model ({0})", ex));
            }
        }

        private void ThrowIfNotConnected(){
            if (!IsConnected){
                throw new InvalidOperationException("Currently not connected to instrument.");
            }
        }
    }
}
