// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    /// <summary>
    /// Finds a view by name: N.ViewModels.XViewModel -> N.Views.XView, in the model's assembly.
    /// </summary>
    internal static class ViewLocator
    {
        public static UIElement LocateForModel(object model)
        {
            var modelType = model.GetType();
            var viewName = modelType.FullName.Replace(".ViewModels.", ".Views.");
            if (viewName.EndsWith("ViewModel"))
                viewName = viewName.Substring(0, viewName.Length - "Model".Length);

            var viewType = modelType.Assembly.GetType(viewName);
            if (viewType == null)
                return new TextBlock { Text = $"Cannot find view for {modelType.FullName}." };

            return (UIElement)Activator.CreateInstance(viewType);
        }
    }
}
