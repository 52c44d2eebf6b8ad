/*
 * Binds the enhancement model choice and the batch optimizer flag to EnchanceSettings. When a
 * different model is chosen, the image processor is told to clean up its enhancement session
 * before the new model is stored.
 */
using MetaCollect;
using System.Collections.Generic;

namespace TorneRex
{
    internal class EnchanceSettingsViewModel : BaseViewModel
    {
        private readonly EnchanceSettings _enchanceSettings;
        /// <summary>
        /// Used only to clean up the enhancement session on a model change.
        /// </summary>
        private readonly ImageProcessor _imageProcessor;

        private bool _disposed;

        public EnchanceSettingsViewModel(EnchanceSettings enchanceSettings, ImageProcessor imageProcessor)
        {
            _enchanceSettings = enchanceSettings;
            _imageProcessor = imageProcessor;
        }

        public List<Option> EnchanceModels => EnchanceOptions.EnchanceModels;

        public Option Selected
        {
            get => EnchanceOptions.Find(_enchanceSettings.EnchanceModel);
            set
            {
                var enchanceModel = (EnchanceModelTypes)value.Value;

                // Cleanup runs only on an actual change and before the new model is written;
                // reselecting the same model keeps the existing session.
                if (_enchanceSettings.EnchanceModel != enchanceModel) 
                {
                    _imageProcessor.CleanUpEnchanceSession();
                }

                _enchanceSettings.EnchanceModel = enchanceModel;
                OnPropertyChanged(nameof(Selected));
            }
        }

        public bool UseBatchOptimizer
        {
            get => _enchanceSettings.OptimizeBatching;
            set
            {
                _enchanceSettings.OptimizeBatching = value;
                OnPropertyChanged(nameof(UseBatchOptimizer));
            }
        }

        /// <summary>
        /// The guard flag makes repeated disposal a no-op.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
