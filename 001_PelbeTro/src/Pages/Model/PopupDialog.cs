/*
 * Page with four constructor overloads: none, message, title with message, or number; every body
 * is empty.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model
{
    public class PopupDialog : Page
    {
        public PopupDialog()
        {
        }

        public PopupDialog(string message)
        {
        }

        public PopupDialog(string title, string message)
        {
        }

        public PopupDialog(double number)
        {
        }
    }
}
