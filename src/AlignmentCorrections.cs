/*
 * Keeps three alignment correction tables, one each for TEM, EFTEM and STEM, each held by a
 * provider keyed by that mode's magnification key type. Lookups and updates are routed to a
 * provider by the runtime type of the key or of the field-of-view context, and unknown types fall
 * back to AlignmentCorrection.Empty or are ignored. Entry changes in any table are re-raised as a
 * single AlignmentCorrectionsChanged event that carries no key. The whole set can be exported to
 * or imported from one data contract file, and each mode's table can be saved on its own.
 */
using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Carries the key of the changed entry; AlignmentCorrections drops this key when it forwards
    /// the change.
    /// </summary>
    public class AlignmentCorrectionChangedEventArgs<TKey> : EventArgs
    {
        public TKey Key { get; private set; }

        public AlignmentCorrectionChangedEventArgs(TKey key)
        {
            Key = key;
        }
    }

    /// <summary>
    ///     Class for containing and providing alignment correction tables.
    ///     It differentiates between EFTEM, TEM and STEM tables.
    /// </summary>
    public class AlignmentCorrections : IAlignmentCorrections
    {
        /// <summary>
        /// Kept only so CreateEmptyCopy can build a new instance with the same configuration.
        /// </summary>
        private readonly IConfigurationProvider configurationProvider;

        private readonly AlignmentCorrectionsProvider<MagnificationKeyTem> alignmentCorrectionsProviderTem;
        private readonly AlignmentCorrectionsProvider<MagnificationKeyEftem> alignmentCorrectionsProviderEftem;
        private readonly AlignmentCorrectionsProvider<MagnificationKeyStem> alignmentCorrectionsProviderStem;

        public event EventHandler AlignmentCorrectionsChanged;

        public IAlignmentCorrectionsLookupTable<MagnificationKeyEftem> LookupTableEftem
        {
            get { return alignmentCorrectionsProviderEftem.LookupTable; }
        }

        public IAlignmentCorrectionsLookupTable<MagnificationKeyStem> LookupTableStem
        {
            get { return alignmentCorrectionsProviderStem.LookupTable; }
        }

        public IAlignmentCorrectionsLookupTable<MagnificationKeyTem> LookupTableTem
        {
            get { return alignmentCorrectionsProviderTem.LookupTable; }
        }

        /// <summary>
        /// Providers are always created, but Load is called only when loadTablesOnCreation is true.
        /// </summary>
        public AlignmentCorrections(IConfigurationProvider configurationProvider, bool loadTablesOnCreation = false)
        {
            this.configurationProvider = configurationProvider;

            alignmentCorrectionsProviderTem = new AlignmentCorrectionsProviderTem(configurationProvider);
            alignmentCorrectionsProviderEftem = new AlignmentCorrectionsProviderEftem(configurationProvider);
            alignmentCorrectionsProviderStem = new AlignmentCorrectionsProviderStem(configurationProvider);

            if (loadTablesOnCreation)
            {
                alignmentCorrectionsProviderTem.Load();
                alignmentCorrectionsProviderEftem.Load();
                alignmentCorrectionsProviderStem.Load();
            }

            // Each table's EntryChanged is wired to a handler that re-raises the change as
            // AlignmentCorrectionsChanged.
            LookupTableEftem.EntryChanged += LookupTableEftem_EntryChanged;
            LookupTableStem.EntryChanged += LookupTableStem_EntryChanged;
            LookupTableTem.EntryChanged += LookupTableTem_EntryChanged;
        }

        public IAlignmentCorrections CreateEmptyCopy()
        {
            // The loadTablesOnCreation flag is left at false, so the copy never calls Load, and
            // subscribers to this instance's event are not carried over.
            return new AlignmentCorrections(configurationProvider);
        }

        #region Callbacks & Event

        private void LookupTableEftem_EntryChanged(object sender, AlignmentCorrectionChangedEventArgs<MagnificationKeyEftem> e)
        {
            AlignmentCorrectionsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LookupTableStem_EntryChanged(object sender, AlignmentCorrectionChangedEventArgs<MagnificationKeyStem> e)
        {
            AlignmentCorrectionsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LookupTableTem_EntryChanged(object sender, AlignmentCorrectionChangedEventArgs<MagnificationKeyTem> e)
        {
            AlignmentCorrectionsChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        public AlignmentCorrection GetAlignmentCorrection(FovContext fovContext)

        {
            // The type pattern switch decides the table: a TEM/EFTEM context is split by its
            // InstrumentMode, a STEM context converts its magnification with ToStemMagnification,
            // and a null or other context reaches default and yields Empty.
            switch (fovContext)
            {
                case FovContextTemEftem fovContextTemEftem:
                    if (fovContextTemEftem.InstrumentMode == MicroscopeAbstraction.InstrumentMode.Eftem)
                    {
                        var magnification = new MagnificationKeyEftem(fovContextTemEftem.MagnificationMode,
                            fovContextTemEftem.Magnification);
                        return alignmentCorrectionsProviderEftem.GetAlignmentCorrection(magnification);
                    }

                    if (fovContextTemEftem.InstrumentMode == MicroscopeAbstraction.InstrumentMode.Tem)
                    {
                        var magnification = new MagnificationKeyTem(fovContextTemEftem.MagnificationMode,
                            fovContextTemEftem.Magnification);
                        return alignmentCorrectionsProviderTem.GetAlignmentCorrection(magnification);
                    }

                    // A TEM/EFTEM context in any mode other than Eftem or Tem has no table and
                    // gets no correction.
                    return AlignmentCorrection.Empty;
                case FovContextStem fovContextStem:
                    var magnificationStem = new MagnificationKeyStem(fovContextStem.MagnificationMode,
                        fovContextStem.ToStemMagnification());
                    return alignmentCorrectionsProviderStem.GetAlignmentCorrection(magnificationStem);
                default:
                    return AlignmentCorrection.Empty;
            }
        }

        public AlignmentCorrection GetAlignmentCorrectionByKey(IAlignmentCorrectionKey magKey)
        {
            // Key types are tested in the order EFTEM, STEM, TEM; a null key or a key of another
            // type returns Empty.
            if (magKey is MagnificationKeyEftem)
            {
                return alignmentCorrectionsProviderEftem.GetAlignmentCorrection((MagnificationKeyEftem)magKey);
            }

            if (magKey is MagnificationKeyStem)
            {
                return alignmentCorrectionsProviderStem.GetAlignmentCorrection((MagnificationKeyStem) magKey);
            }

            if (magKey is MagnificationKeyTem)
            {
                return alignmentCorrectionsProviderTem.GetAlignmentCorrection((MagnificationKeyTem) magKey);
            }

            return AlignmentCorrection.Empty;
        }

        public void UpdateAlignmentCorrection(IAlignmentCorrectionKey magKey, AlignmentCorrection correction)
        {
            // Uses the same routing as GetAlignmentCorrectionByKey; keys of unknown types are
            // ignored without error.
            if (magKey is MagnificationKeyEftem)
            {
                alignmentCorrectionsProviderEftem.UpdateOrAddAlignmentCorrection((MagnificationKeyEftem)magKey, correction);
                return;
            }

            if (magKey is MagnificationKeyStem)
            {
                alignmentCorrectionsProviderStem.UpdateOrAddAlignmentCorrection((MagnificationKeyStem) magKey, correction);
                return;
            }

            if (magKey is MagnificationKeyTem)
            {
                alignmentCorrectionsProviderTem.UpdateOrAddAlignmentCorrection((MagnificationKeyTem) magKey, correction);
            }
        }

        public MagnificationKeyEftem? GetPropagatedKey(MagnificationKeyEftem magKey)
        {
            return alignmentCorrectionsProviderEftem.GetPropagatedKey(magKey);
        }

        public MagnificationKeyStem? GetPropagatedKey(MagnificationKeyStem magKey)
        {
            return alignmentCorrectionsProviderStem.GetPropagatedKey(magKey);
        }

        public MagnificationKeyTem? GetPropagatedKey(MagnificationKeyTem magKey)
        {
            return alignmentCorrectionsProviderTem.GetPropagatedKey(magKey);
        }

        public void Export(string fullPath)
        {
            // The as casts give null for any table that is not the concrete
            // AlignmentCorrectionsLookupTable type, and that table is then serialized as null.
            var correctionTables = new AlignmentCorrectionsLookupTables()
            {
                LookupTableTem = LookupTableTem as AlignmentCorrectionsLookupTable<MagnificationKeyTem>,
                LookupTableEftem = LookupTableEftem as AlignmentCorrectionsLookupTable<MagnificationKeyEftem>,
                LookupTableStem = LookupTableStem as AlignmentCorrectionsLookupTable<MagnificationKeyStem>
            };

            // The tables are serialized in memory first, so a failed serialization leaves an
            // existing file untouched.
            using (var stream = new System.IO.MemoryStream())
            {
                try
                {
                    Maps.Common.Utils.DataContractSerializer.Serialize(stream, correctionTables);
                }
                catch (Exception ex)
                {
                    Maps.LoggingService.Log.Error(
                        this,
                        string.Format(Resources.AlignmentCorrections_Export_ExceptionOccuredWhenSerializingTo, fullPath),
                        ex);
                    // After logging, the exception is rethrown so the caller sees the failure, and
                    // no file is written.
                    throw;
                }

                // WriteAllBytes creates the file or overwrites an existing one with the serialized
                // bytes.
                System.IO.File.WriteAllBytes(fullPath, stream.ToArray());
            }
        }

        public void Import(string fullPath)
        {
            // A missing file is reported as FileNotFoundException before any attempt to open it.
            if (!System.IO.File.Exists(fullPath))
            {
                throw new System.IO.FileNotFoundException(Resources.AlignmentCorrections_Import_ProvidedFileNotFound, fullPath);
            }

            AlignmentCorrectionsLookupTables correctionTables;
            using (var fileStream = System.IO.File.Open(fullPath, System.IO.FileMode.Open))
            {
                try
                {
                    correctionTables = Maps.Common.Utils.DataContractSerializer.Deserialize<AlignmentCorrectionsLookupTables>(fileStream);
                }
                catch (Exception ex)
                {
                    Maps.LoggingService.Log.Error(
                        this,
                        string.Format(Resources.AlignmentCorrections_Import_ExceptionOccuredWhenDeserializingFrom, fullPath),
                        ex);
                    // A failed deserialization is logged and turned into null, so it and a null
                    // result are both reported below as a FileFormatException once the file is
                    // closed.
                    correctionTables = null;
                }
            }

            if (correctionTables == null)
            {
                throw new System.IO.FileFormatException(string.Format(Resources.AlignmentCorrections_Import_CouldNotImportFile, fullPath));
            }

            // The current tables are replaced only after successful deserialization, so an
            // unreadable file leaves the existing entries untouched.
            ReadFromTables(correctionTables);
        }

        public void ReadFromTables(AlignmentCorrectionsLookupTables tables)
        {
            // All three tables are cleared before any entries are added, so the source replaces
            // the current contents instead of merging with them.
            LookupTableEftem.ClearAll();
            LookupTableStem.ClearAll();
            LookupTableTem.ClearAll();

            LookupTableEftem.AddRange(tables.LookupTableEftem.GetAll());
            LookupTableTem.AddRange(tables.LookupTableTem.GetAll());
            LookupTableStem.AddRange(tables.LookupTableStem.GetAll());
        }

        public void SaveLookupTable(MicroscopeAbstraction.InstrumentMode mode)
        {
            // Only the Eftem, Stem and Tem modes have tables; any other mode throws
            // ArgumentOutOfRangeException.
            switch (mode)
            {
                case MicroscopeAbstraction.InstrumentMode.Eftem:
                    LookupTableEftem.Save();
                    break;
                case MicroscopeAbstraction.InstrumentMode.Stem:
                    LookupTableStem.Save();
                    break;
                case MicroscopeAbstraction.InstrumentMode.Tem:
                    LookupTableTem.Save();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
    }
}
