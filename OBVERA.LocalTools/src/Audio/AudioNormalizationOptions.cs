/*
 * Holds loudness normalization settings as observable properties: a target LUFS, target volumes
 * for audio, preview and tone, a correction factor and multiplier, and a flag for adjusting tone
 * volumes. Each setter goes through SetProperty, which stores the value and raises a change
 * notification only when it differs, so bound views stay in step with edits. No setter checks
 * ranges, so any float is kept as given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.LocalTools.Audio
{
    public class AudioNormalizationOptions : ObservableObject
    {
        /// <summary>
        /// Defaults used until changed: a -16 LUFS target and the volume and correction values
        /// below.
        /// </summary>
        private float _targetLufs = -16f;
        private float _targetAudioVolume = -7f;
        private float _targetPreviewVolume = -5f;
        private float _targetToneVolume = -20f;
        private float _correctionFactor = 1f;
        private float _correctionMultiplier = -1f;
        /// <summary>
        /// Starts true, so tone volumes are adjusted unless a caller turns it off.
        /// </summary>
        private bool _adjustToneVolumes = true;

        public float TargetLufs
        {
            get => _targetLufs;
            set => SetProperty(ref _targetLufs, value);
        }

        public float TargetAudioVolume
        {
            get => _targetAudioVolume;
            set => SetProperty(ref _targetAudioVolume, value);
        }

        public float TargetPreviewVolume
        {
            get => _targetPreviewVolume;
            set => SetProperty(ref _targetPreviewVolume, value);
        }

        public float TargetToneVolume
        {
            get => _targetToneVolume;
            set => SetProperty(ref _targetToneVolume, value);
        }

        public float CorrectionFactor
        {
            get => _correctionFactor;
            set => SetProperty(ref _correctionFactor, value);
        }

        public float CorrectionMultiplier
        {
            get => _correctionMultiplier;
            set => SetProperty(ref _correctionMultiplier, value);
        }

        /// <summary>
        /// When true, tone volumes are also adjusted.
        /// </summary>
        public bool AdjustToneVolumes
        {
            get => _adjustToneVolumes;
            set => SetProperty(ref _adjustToneVolumes, value);
        }
    }
}
