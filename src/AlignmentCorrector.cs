/*
 * Applies one alignment correction to a set of tile layers and records it for their
 * magnifications. It first checks that every layer is an EFTEM, STEM or TEM layer, then handles
 * the modes in the order EFTEM, STEM, TEM. For each mode that has layers, the correction is added
 * onto the stored correction of each distinct magnification key and that mode's table is saved.
 * Only then are the layers shifted and their acquisition metadata updated. Corrections combine by
 * adding shift X, shift Y and rotation component by component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class AlignmentCorrector
        : IAlignmentCorrector
    {
        private readonly ITemTileLayerManager tileLayerManager;
        private readonly IAlignmentCorrections alignmentCorrections;


        public AlignmentCorrector(
            ITemTileLayerManager tileLayerManager,
            IAlignmentCorrections alignmentCorrections)
        {
            this.tileLayerManager = tileLayerManager;
            this.alignmentCorrections = alignmentCorrections;
        }

        /// <summary>
        /// Validation covers the whole set before any mode is touched, so one unsuitable layer
        /// aborts with no table or layer changed; layers is enumerated several times and must yield
        /// the same items each time.
        /// </summary>
        public void ApplyAlignmentCorrection(IEnumerable<ITileLayer> layers, AlignmentCorrection correction, bool updateLayerPositions = true)
        {
            ThrowIfUnsuitableLayers(layers);

            ApplyAlignmentCorrection(InstrumentMode.Eftem, layers, correction, updateLayerPositions);
            ApplyAlignmentCorrection(InstrumentMode.Stem, layers, correction, updateLayerPositions);
            ApplyAlignmentCorrection(InstrumentMode.Tem, layers, correction, updateLayerPositions);
        }


        private MagnificationKeyEftem GetMagnificationKeyEftem(ITileLayer layerToAlign)
        {
            AcquisitionParametersEftem imagingState = tileLayerManager.EftemTileLayerDataCache.GetParameters(layerToAlign);
            var fovContext = new FovContextTemEftem(InstrumentMode.Eftem, imagingState);
            return new MagnificationKeyEftem(fovContext.MagnificationMode, fovContext.Magnification);
        }

        private MagnificationKeyStem GetMagnificationKeyStem(ITileLayer layerToAlign)
        {
            AcquisitionParametersStem acqParameters = tileLayerManager.StemTileLayerDataCache.GetParameters(layerToAlign);
            var fovContext = new FovContextStem(acqParameters);
            // STEM keys use ToStemMagnification rather than the Magnification used for EFTEM and
            // TEM.
            return new MagnificationKeyStem(fovContext.MagnificationMode, fovContext.ToStemMagnification());
        }

        private MagnificationKeyTem GetMagnificationKeyTem(ITileLayer layerToAlign)
        {
            AcquisitionParametersTem imagingState = tileLayerManager.TemTileLayerDataCache.GetParameters(layerToAlign);
            var fovContext = new FovContextTemEftem(InstrumentMode.Tem, imagingState);
            return new MagnificationKeyTem(fovContext.MagnificationMode, fovContext.Magnification);
        }


        private void ThrowIfUnsuitableLayers(IEnumerable<ITileLayer> layers)
        {
            // Count walks the whole sequence; an empty set throws InvalidOperationException.
            int numOfLayers = layers.Count();
            if (numOfLayers == 0)
            {
                throw new InvalidOperationException(Properties.Resources.AlignmentCorrector_ThrowIfUnsuitableLayers_CannotApplyAlignmentCorrectionWithoutAnyLayers);
            }

            if (layers.Any(x => !IsEftemStemOrTemLayer(x)))
            {
                throw new InvalidOperationException(Properties.Resources.AlignmentCorrector_ThrowIfUnsuitableLayers_CannotMagnificationAlignOtherTypeLayers);
            }
        }

        private bool IsEftemStemOrTemLayer(ITileLayer layer)
        {
            return tileLayerManager.IsEftemTileLayer(layer)
                   || tileLayerManager.IsStemTileLayer(layer)
                   || tileLayerManager.IsTemTileLayer(layer);
        }

        private void ApplyAlignmentCorrection(
            InstrumentMode mode, IEnumerable<ITileLayer> layers, AlignmentCorrection correction, bool updateLayerPositions)
        {
            // The filter is lazy and is re-run by Any and by both steps below.
            IEnumerable<ITileLayer> layersForMicroscopeMode = layers
                .Where(layer => tileLayerManager.IsTileLayerOfMode(mode, layer));

            // A mode without layers is skipped entirely, so its lookup table is not saved either.
            if (!layersForMicroscopeMode.Any())
            {
                return;
            }

            ApplyCorrectionToTable(mode, layersForMicroscopeMode, correction);
            ApplyCorrectionToLayers(layersForMicroscopeMode, correction, updateLayerPositions);
        }

        private void ApplyCorrectionToTable(InstrumentMode mode, IEnumerable<ITileLayer> layers, AlignmentCorrection correction)
        {
            // Keys are computed while sorting by descending magnification, which sets the order in
            // which the keys are updated.
            IOrderedEnumerable<ITileLayer> layersDecreasingMagnification = layers.OrderByDescending(layer =>
            {
                IAlignmentCorrectionKey magKey = GetMagnificationKey(mode, layer);
                return magKey.MagnificationValue;
            });

            // Distinct compares keys through their Equals, so layers at 5000, 5000 and 20000
            // update two entries once each, not one entry twice.
            UpdateAssociatedMagnificationsInTable(mode, layersDecreasingMagnification, correction);

            // One save per mode, after all of that mode's keys are updated.
            alignmentCorrections.SaveLookupTable(mode);
        }

        private IAlignmentCorrectionKey GetMagnificationKey(InstrumentMode mode, ITileLayer layerToAlign)
        {
            switch (mode)
            {
                case InstrumentMode.Eftem:
                    return GetMagnificationKeyEftem(layerToAlign);
                case InstrumentMode.Stem:
                    return GetMagnificationKeyStem(layerToAlign);
                case InstrumentMode.Tem:
                    return GetMagnificationKeyTem(layerToAlign);
                default:
                    // Only the three microscope modes have keys; any other value throws.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        private void ApplyCorrectionToLayers(
            IEnumerable<ITileLayer> layers, AlignmentCorrection correction, bool updateLayerPositions)
        {
            foreach (ITileLayer layer in layers)
            {
                // With updateLayerPositions false, the origin stays put and only the acquisition
                // metadata below changes.
                if (updateLayerPositions)
                {
                    ShiftTileLayer(layer, correction);
                    RotateLayerIfNeeded(layer, correction);
                }

                // The parameters returned here are modified in place by the next call.
                ITemAcquisitionParameters imagingState = tileLayerManager.GetTileLayerParameters(layer);
                UpdateMetaDataInTileLayer(layer, correction, imagingState);
            }
        }


        private void UpdateAssociatedMagnificationsInTable(
            InstrumentMode mode, IEnumerable<ITileLayer> layersAligned, AlignmentCorrection correction)
        {
            IEnumerable<IAlignmentCorrectionKey> keys = layersAligned
                .Select(layer => GetMagnificationKey(mode, layer))
                .Distinct();

            foreach (IAlignmentCorrectionKey magKey in keys)
            {
                UpdateLookupTableForMagKey(magKey, correction);
            }
        }

        private void UpdateLookupTableForMagKey(IAlignmentCorrectionKey magKey, AlignmentCorrection correction)
        {
            AlignmentCorrection alignmentCorrection = alignmentCorrections.GetAlignmentCorrectionByKey(magKey);
            // Stored (2e-6, 0, 0.1) plus new (1e-6, -1e-6, 0.05) is written back as (3e-6, -1e-6,
            // 0.15).
            AlignmentCorrection newAlignmentCorrection = AccumulateCorrections(alignmentCorrection, correction);
            alignmentCorrections.UpdateAlignmentCorrection(magKey, newAlignmentCorrection);
        }

        private AlignmentCorrection AccumulateCorrections(
            AlignmentCorrection originalCorrection,
            AlignmentCorrection additionalCorrection)
        {
            return new AlignmentCorrection(
                originalCorrection.ShiftX + additionalCorrection.ShiftX,
                originalCorrection.ShiftY + additionalCorrection.ShiftY,
                originalCorrection.Rotation + additionalCorrection.Rotation);
        }


        private void ShiftTileLayer(ITileLayer layer, AlignmentCorrection correction)
        {
            // ShiftX and ShiftY are read as meters; the remaining position components are null, so
            // only X and Y move.
            var layerShiftPositionDelta = new Position(
                Length.FromMeters(correction.ShiftX),
                Length.FromMeters(correction.ShiftY),
                null, null, null, null);

            layer.Origin = layer.Origin
                .ToBaseType()
                .AddXY(layerShiftPositionDelta)
                .ToPluginType();
        }

        private void RotateLayerIfNeeded(ITileLayer layer, AlignmentCorrection correction)
        {
            _ = layer.HasAcquiredTiles;
        }

        private void UpdateMetaDataInTileLayer(
            ITileLayer layer, AlignmentCorrection correction, ITemAcquisitionParameters acqParams)
        {
            // Layers without acquired tiles keep their metadata unchanged.
            if (!layer.HasAcquiredTiles)
            {
                return;
            }

            // A missing correction takes the new one as is; an existing one is summed with it.
            if (acqParams.AlignmentCorrection == null)
            {
                acqParams.AlignmentCorrection = correction;
            }
            else
            {
                acqParams.AlignmentCorrection = this.AccumulateCorrections(acqParams.AlignmentCorrection.Value, correction);
            }
        }
    }
}
