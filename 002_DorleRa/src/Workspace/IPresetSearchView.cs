/*
 * Lets a caller hand a view a search term through one method.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace DorleRa.Workspace;

public interface IPresetSearchView
{
    void PresetSearch(string term);
}
