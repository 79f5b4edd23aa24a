using global::System;
using global::System.Xml;
using global::Microsoft.Maui.Controls.Xaml;
using global::Microsoft.Maui.Controls;

namespace PyStudio.PyStudio_XamlTypeInfo
{
    // Definition of delegates used by generated type info instances.
    internal delegate global::System.Object BoxInstanceMethod(global::System.Object instance);
    internal delegate void Setter(global::System.Object instance, global::System.Object value);
    internal delegate global::System.Object Getter(global::System.Object instance);
    internal delegate global::System.Object Activator();
    internal delegate void AddToCollection(global::System.Object instance, global::System.Object item);
    internal delegate void AddToDictionary(global::System.Object instance, global::System.Object key, global::System.Object item);
    internal delegate void StaticInitializer();
    internal delegate global::System.Object CreateFromStringMethod(global::System.String args);

}
