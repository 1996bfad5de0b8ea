/*
 * Holds one labelled number of chart input as a name/value pair.
 */
namespace PelbeTro.ViewModels;

public class InputVideoDataModel
{
    public string Name { get; set; }
    public double Value { get; set; }
}
