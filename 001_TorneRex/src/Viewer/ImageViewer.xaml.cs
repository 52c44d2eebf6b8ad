/*
 * Pans and zooms the image in imgDisplay by building a Matrix and assigning it to
 * imageMatrix.Matrix. Each piece of view state (zoom level, matrix, last drag point, transform
 * kind) exists twice: in static fields shared by all instances and in per-instance fields. The
 * Get/Set helpers pick one copy on every call from the SyncedImageView setting. A left press
 * starts a drag, moves translate the matrix, and release frees the mouse; the wheel scales around
 * the cursor within fixed limits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TorneRex
{
    public partial class ImageViewer : UserControl
    {
        public event Action ImageTransformed;
        /// <summary>
        /// Read from settings on every access, so toggling the setting switches all getters and
        /// setters to the other copy at once; nothing is copied across by itself.
        /// </summary>
        public bool IsSyncedView => TorneRex.Properties.Settings.Default.SyncedImageView;

        /// <summary>
        /// Static fields are shared by every ImageViewer instance and used while synced; their
        /// non-static twins are used otherwise.
        /// </summary>
        private static double currentZoomLevelGlobal = 1;
        private double currentZoomLevelLocal = 1;
        private static System.Windows.Media.Matrix currentMatrixGlobal = System.Windows.Media.Matrix.Identity;
        private System.Windows.Media.Matrix currentMatrixLocal = System.Windows.Media.Matrix.Identity;





        /// <summary>
        /// Zoom clamps the zoom level to this range and shrinks its last step so the matrix lands
        /// exactly on the limit.
        /// </summary>
        const double minZoomLevel = 0.5;
        const double maxZoomLevel = 15;


        private static Point lastTranslatePositionGlobal;

        private Point lastTranslatePositionLocal;

        private static Transforms currentTransformGlobal;

        private Transforms currentTransformLocal;



        public ImageViewer()
        {
            InitializeComponent();
            InitMatrixHandlers();
            // The source-changed hook is added on Loaded and removed on Unloaded, because a
            // DependencyPropertyDescriptor value-changed handler otherwise keeps a reference to
            // the control.
            Loaded += (s, e) => SubscribeToImageSourceChanged();
            Unloaded += (s, e) => UnsubscribeToImageSourceChanged();
        }

        private void SubscribeToImageSourceChanged() {
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image));
            dpd.AddValueChanged(imgDisplay, FallbackOnImageSourceChanged);
        }
        private void UnsubscribeToImageSourceChanged() {
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image));
            dpd.RemoveValueChanged(imgDisplay, FallbackOnImageSourceChanged);
        }

        private void InitMatrixHandlers() {
            imgDisplay.MouseWheel += imgDisplay_MouseWheel;
            imgDisplay.MouseDown += Image_MouseDown;
            imgDisplay.MouseMove += Image_MouseMove;
            imgDisplay.MouseUp += Image_MouseUp;
        }

        /// <summary>
        /// Does nothing unless synced; it reapplies the shared matrix so this instance shows state
        /// that another instance changed.
        /// </summary>
        public void UpdateCurrentViewByMatrix() {
            if (IsSyncedView)
                imageMatrix.Matrix = GetCurrentTransformMatrix();
        }

        /// <summary>
        /// Copies all four shared values into this instance's fields, and SaveLocalToGlobal does
        /// the reverse. Neither assigns imageMatrix, so the view changes only on the next transform
        /// or UpdateCurrentViewByMatrix.
        /// </summary>
        public void SaveGlobalStateToLocal() { 
            lastTranslatePositionLocal = lastTranslatePositionGlobal;
            currentZoomLevelLocal = currentZoomLevelGlobal;
            currentTransformLocal = currentTransformGlobal;
            currentMatrixLocal = currentMatrixGlobal;
        }

        public void SaveLocalToGlobal() {
            lastTranslatePositionGlobal = lastTranslatePositionLocal;
            currentZoomLevelGlobal = currentZoomLevelLocal;
            currentTransformGlobal = currentTransformLocal;
            currentMatrixGlobal = currentMatrixLocal;
        }






        /// <summary>
        /// Resets zoom to 1 and the matrix to identity in both copies, so every synced instance
        /// reads the reset; drag position and transform kind are kept.
        /// </summary>
        private void FallbackOnImageSourceChanged(object sender, EventArgs e) {

            if (sender is Image img) {
                currentZoomLevelGlobal = 1;
                this.currentZoomLevelLocal = 1;
                currentMatrixGlobal = System.Windows.Media.Matrix.Identity;
                currentMatrixLocal = System.Windows.Media.Matrix.Identity;
                imageMatrix.Matrix = GetCurrentTransformMatrix();
            } 
        }


        #region Transformations

        void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var lastTranslatePosition = e.GetPosition(this.outerCanvas);

                SetCurrentLastTranslatePosition(lastTranslatePosition);
                SetCurrentTransform(Transforms.Translate);
                // Capture keeps MouseMove and MouseUp arriving when the pointer leaves the image
                // mid-drag.
                imgDisplay.CaptureMouse();
                this.Cursor = Cursors.Hand;
            }
        }

        void Image_MouseMove(object sender, MouseEventArgs e)
        {
            // Panning needs the kind to still be Translate; a wheel zoom sets Scale, so after
            // scrolling a drag stops moving until the next left press.
            if (GetCurrentTransform() == Transforms.Translate && e.LeftButton == MouseButtonState.Pressed)
            {
                Point position = e.GetPosition(this.outerCanvas);
                Vector v =  position - GetLastTranslatePosition();
                var m = GetCurrentTransformMatrix();
                // Matrix is a struct, so m is a copy and must be stored back. Translate appends,
                // applying the offset after the existing zoom, so the image follows the cursor
                // delta at any zoom.
                m.Translate(v.X, v.Y);
                SetCurrentMatrix(m);
                imageMatrix.Matrix = GetCurrentTransformMatrix();
                SetCurrentLastTranslatePosition(position);
                ImageTransformed?.Invoke();
            }
        }

        void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                imgDisplay.ReleaseMouseCapture();
                this.Cursor = null;
            }
        }

        void imgDisplay_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            
            if (e.Delta > 0)
                Zoom(true, e);
            else
            {
                Zoom(false, e);
            }
            ImageTransformed?.Invoke();
        }

        private void Zoom(bool zoomIn = true, MouseWheelEventArgs e = null)
        {
            // Each wheel event multiplies zoom by 1.2 or 0.8, whatever the size of Delta.
            double scaleRatio = zoomIn ? 1.2 : 0.8;

            SetCurrentTransform(Transforms.Scale);

            var oldZoom = GetCurrentZoomLevel();
            var newZoom = oldZoom * scaleRatio;

            SetCurrentZoomLevel(newZoom);
            // newZoom / scaleRatio recovers oldZoom, so the clamped ratio is just the step that
            // reaches the limit. From 14, zooming in gives 16.8, the ratio becomes 15/14 ≈ 1.071
            // and 15 is stored; at 15 already the ratio is 1.
            if (newZoom < minZoomLevel ) {
                scaleRatio = minZoomLevel / (newZoom / scaleRatio);// just small part that will let us to reach 0.5
                SetCurrentZoomLevel(minZoomLevel);
            } 
            else if (newZoom > maxZoomLevel) {
                scaleRatio = maxZoomLevel / (newZoom / scaleRatio);// just small part that will let us to reach 15
                SetCurrentZoomLevel(maxZoomLevel);
            }

            if (e != null)
            {
                Point point = e.GetPosition(this.imgDisplay);
                var currentTransformMatrix = GetCurrentTransformMatrix();

                // The point is in imgDisplay coordinates and the scale is prepended (applied
                // before the existing matrix), so the image point under the cursor stays put.
                currentTransformMatrix.ScaleAtPrepend(scaleRatio, scaleRatio, point.X, point.Y);
                SetCurrentMatrix(currentTransformMatrix);
            }
            else {
                var currentTransformMatrix = GetCurrentTransformMatrix();
                currentTransformMatrix.ScaleAtPrepend(scaleRatio, scaleRatio, imgDisplay.ActualWidth  /2,  imgDisplay.ActualHeight / 2);
                SetCurrentMatrix(currentTransformMatrix);
            }
            imageMatrix.Matrix = GetCurrentTransformMatrix();
        }

        #endregion


        /// <summary>
        /// Matrix is a value type, so callers get a copy; changes only take effect through
        /// SetCurrentMatrix and assigning imageMatrix.Matrix.
        /// </summary>
        public System.Windows.Media.Matrix GetCurrentTransformMatrix()
            => IsSyncedView ? currentMatrixGlobal : currentMatrixLocal;

        public double GetCurrentZoomLevel() {
            return IsSyncedView ? currentZoomLevelGlobal : currentZoomLevelLocal;
        }

        public Point GetLastTranslatePosition() {
            return IsSyncedView ? lastTranslatePositionGlobal : lastTranslatePositionLocal;
        }


        public Transforms GetCurrentTransform() {
            return IsSyncedView ? currentTransformGlobal : currentTransformLocal;
        }


        public void SetCurrentZoomLevel(double zoomLevel) {
            if (IsSyncedView)
                currentZoomLevelGlobal = zoomLevel;
            else
                currentZoomLevelLocal = zoomLevel;
        }

        public void SetCurrentMatrix(System.Windows.Media.Matrix matrix) {
            if (IsSyncedView)
                currentMatrixGlobal = matrix;
            else
                currentMatrixLocal = matrix;
        }

        public void SetCurrentLastTranslatePosition(Point point) {
            if (IsSyncedView)
                lastTranslatePositionGlobal = point;
            else
                lastTranslatePositionLocal = point;
        }

        public void SetCurrentTransform(Transforms transforms)
        {
            if (IsSyncedView)
                currentTransformGlobal = transforms;
            else
                currentTransformLocal = transforms;
        }
    }
}
