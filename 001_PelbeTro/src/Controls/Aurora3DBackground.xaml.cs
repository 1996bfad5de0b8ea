/*
 * Loads the markup's 3D viewport: a camera, a rotatable floor and three movable cubes.
 */
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// 全窗口极光 3D 背景层。
    /// </summary>
    public partial class Aurora3DBackground : UserControl
    {
        public Aurora3DBackground()
        {
            InitializeComponent();
        }
    }
}
