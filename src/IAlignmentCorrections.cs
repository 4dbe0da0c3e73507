/*
 * Defines the alignment correction store: one lookup table per instrument mode, lookup by
 * field-of-view context or by key, updates, propagated keys per key type, file import and export,
 * an empty copy, and per-mode saving. The change event uses plain EventHandler, so listeners learn
 * that some entry changed but not which one.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAlignmentCorrections
    {
        IAlignmentCorrectionsLookupTable<MagnificationKeyEftem> LookupTableEftem { get; }

        IAlignmentCorrectionsLookupTable<MagnificationKeyStem> LookupTableStem { get; }

        IAlignmentCorrectionsLookupTable<MagnificationKeyTem> LookupTableTem { get; }

        event System.EventHandler AlignmentCorrectionsChanged;

        AlignmentCorrection GetAlignmentCorrection(FovContext fovContext);

        AlignmentCorrection GetAlignmentCorrectionByKey(IAlignmentCorrectionKey magKey);

        void UpdateAlignmentCorrection(IAlignmentCorrectionKey magKey, AlignmentCorrection correction);

        /// <summary>
        /// One overload per key type; the nullable result leaves room for a key with no propagated
        /// counterpart.
        /// </summary>
        MagnificationKeyEftem? GetPropagatedKey(MagnificationKeyEftem currentMagKey);

        MagnificationKeyStem? GetPropagatedKey(MagnificationKeyStem currentMagKey);

        MagnificationKeyTem? GetPropagatedKey(MagnificationKeyTem currentMagKey);

        void Import(string fileFullPath);

        void Export(string fileFullPath);

        IAlignmentCorrections CreateEmptyCopy();

        /// <summary>
        /// Saves only the table of the given instrument mode.
        /// </summary>
        void SaveLookupTable(InstrumentMode mode);
    }
}
