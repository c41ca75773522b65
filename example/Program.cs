// The start: the host's part and no more. Opens the drawing file named first on the command line as
// the active document, loads CorridorSolids.Civil.dll as the host does (IExtensionApplication.Initialize),
// then runs each command named after the drawing by its [CommandMethod] name, printing the command line.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

if (args.Length == 0)
{
    Console.WriteLine("Запуск: Example <чертёж.dwg> [команда …]");
    return 1;
}
Application.DocumentManager.Open(args[0], false);
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CorridorSolids.Civil.dll"));
// The plug-in's WPF window type can't load here; the host skips what it can't load.
Type[] types;
try { types = plugin.GetTypes(); }
catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
foreach (var type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
    ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();

foreach (var name in args.Skip(1))
{
    Console.Write("\nКоманда: " + name);
    var method = types.SelectMany(t => t.GetMethods())
        .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase));
    if (method == null) { Console.Write("\nНеизвестная команда: " + name); continue; }
    try
    {
        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
    }
    catch (TargetInvocationException ex) when (ex.InnerException is FileNotFoundException or TypeLoadException)
    {
        // The command's dialog is a WPF window, and WPF does not run here: the command stops there.
        Console.Write($"\n{name}: окно команды (WPF) здесь не открывается — пример на этом останавливается ({ex.InnerException.Message.Trim()})");
    }
}
Console.WriteLine();
return 0;
