/*
 * Shows another Image's picture in its own window and closes on any mouse press. With zoom
 * applied, the picture is fitted to the window and then scaled by the zoom percentage once the
 * window has loaded; otherwise it appears at natural size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ImagePreview.xaml
    /// </summary>
    public partial class ImagePreview : Window
    {
        private double _zoom;
        private bool _applyZoom = true;

        public ImagePreview()
        {
            InitializeComponent();
        }

        public ImagePreview(Image image, double zoom, bool applyZoom)
        {
            InitializeComponent();

            // Uniform fits the picture to the window. None shows it at natural size, and the zoom
            // value is then ignored.
            previewImage.Stretch = applyZoom ? Stretch.Uniform : Stretch.None;
            previewImage.Source = image.Source;
            _zoom = zoom; 
            _applyZoom = applyZoom;

        }

        private void previewImage_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs in Loaded because ActualWidth and ActualHeight are known only after layout. A
            // zoom of 150 scales by 1.5 about the image centre, which is first mapped through the
            // current transform.
            if (_applyZoom && _zoom != 100.0)
            {
                System.Windows.Media.Matrix currentMatrix = ((MatrixTransform)previewImage.RenderTransform).Matrix;
                Point center = new Point(previewImage.ActualWidth / 2, previewImage.ActualHeight / 2);
                center = currentMatrix.Transform(center);
                currentMatrix.ScaleAt(_zoom / 100.0, _zoom / 100.0, center.X, center.Y);
                previewImage.RenderTransform = new MatrixTransform(currentMatrix);
            }
        }
    }
}
