/*
 * Loads markup with a 3D viewport whose single model turns through the named Spin rotation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelbeTro.Controls
{
    public partial class HoloCube : UserControl
    {
        public HoloCube()
        {
            InitializeComponent();
        }
    }
}
