/*
 * Resource dictionary that loads Resources.xaml into a static field the first time it is
 * constructed, then merges that same dictionary into every SingletonResources instance, so
 * repeated references share one set of resources.
 */
using System.Windows;

namespace DalriVio.Views;

public class SingletonResources : ResourceDictionary
{
    private static ResourceDictionary? instance;

    public SingletonResources()
    {
        if (instance == null)
            instance= (ResourceDictionary) Application.LoadComponent(new Uri("/DalriVio;component/Views/Resources.xaml", 
                UriKind.Relative));

            
        MergedDictionaries.Add(instance);
    }
}
