/*
 * Keeps the two image viewers' pan and zoom linked: a transform in either viewer is replayed on
 * the other through their ImageTransformed events. While the control is loaded it also listens for
 * sync toggles from the mediator. Turning sync on copies the original viewer's translate position,
 * matrix, zoom level and transform onto the processed viewer; turning it off makes both viewers
 * save their global state locally.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace TorneRex
{
	public partial class PhotoResultView : UserControl
	{
		private readonly AppEventsMediator _mediator;

		public PhotoResultView()
		{
			InitializeComponent();

			_mediator = App.Services.GetRequiredService<AppEventsMediator>();

			originalImage.ImageTransformed += processedImage.UpdateCurrentViewByMatrix;
			processedImage.ImageTransformed += originalImage.UpdateCurrentViewByMatrix;

			// Subscribing on Loaded and removing the handler on Unloaded means the mediator stops
			// calling into this control once it has left the visual tree.
			Loaded += (s, e) => _mediator.OnViewSyncChanged += ContinueFromLastPositions;
			Unloaded += (s, e) => _mediator.OnViewSyncChanged -= ContinueFromLastPositions;
		}

		private void ContinueFromLastPositions(bool isSynced)
		{
			if (isSynced)
			{
				originalImage.SaveLocalToGlobal();

				// The original viewer saves its local state first, so the values copied here
				// reflect where the user last left it.
				processedImage.SetCurrentLastTranslatePosition(originalImage.GetLastTranslatePosition());
				processedImage.SetCurrentMatrix(originalImage.GetCurrentTransformMatrix());
				processedImage.SetCurrentZoomLevel(originalImage.GetCurrentZoomLevel());
				processedImage.SetCurrentTransform(originalImage.GetCurrentTransform());
			}
			else
			{
				originalImage.SaveGlobalStateToLocal();
				processedImage.SaveGlobalStateToLocal();
			}
		}
	}
}
