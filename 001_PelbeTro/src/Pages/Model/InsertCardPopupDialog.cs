/*
 * Page with a default and an index-taking constructor, both with empty bodies.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model
{
    public class InsertCardPopupDialog : Page
    {
        public InsertCardPopupDialog()
        {
        }
        public InsertCardPopupDialog(int index)
        {
        }
    }
}
