/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages
{
    public class MainPage : Page
    {
        public MainPage()
        {
        }
    }
}
