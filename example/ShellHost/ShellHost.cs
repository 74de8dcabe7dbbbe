// Example host that does Windows Explorer's part for the shell extension, which Explorer would
// load: it registers the extension as regasm does, loads the handlers only from what that
// registration wrote to the registry, and makes the calls that Explorer makes through COM.
//   register <dll> | unregister <dll> | overlay <path> | menu <path> [<path> ...] | invoke <verb> <path>
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using Microsoft.Win32;

namespace ShellHost
{
    public class Program
    {
        /// <summary>
        /// Dispatches on the first argument only when at least two arguments are given; otherwise
        /// it prints the usage and returns 2. It returns 1 when invoke finds no handler with the
        /// verb, and 0 in all other handled cases, including when no overlay applies.
        /// </summary>
        static int Main(string[] args)
        {
            switch (args.Length > 1 ? args[0] : "")
            {
                case "register":
                case "unregister":
                    RunComRegistration(args[1], args[0] == "register");
                    // Appending "ed" to the command gives "registered" or "unregistered".
                    Console.WriteLine(args[0] + "ed " + args[1]);
                    return 0;

                case "overlay":
                    OverlayIconExtension overlay = FindOverlay(args[1]);
                    if (overlay == null)
                    {
                        Console.WriteLine("no overlay");
                        return 0;
                    }
                    string iconFile = overlay.GetOverlayInfo();
                    // The icon file is loaded to report its size, and the using block disposes the
                    // icon.
                    using (Icon icon = new Icon(iconFile))
                    {
                        Console.WriteLine(overlay.GetType().Name + " " + iconFile + " (" + icon.Width + "x" + icon.Height + ")");
                    }
                    return 0;

                case "menu":
                    // Every argument after the command becomes a selected path; for example, "menu
                    // a b" gives {"a", "b"}, but only the first path chooses the handlers.
                    string[] paths = new string[args.Length - 1];
                    Array.Copy(args, 1, paths, 0, paths.Length);
                    foreach (ContextMenuExtension handler in LoadMenuHandlers(paths[0]))
                    {
                        Console.WriteLine(handler.GetType().Name + ":");
                        // A false return from Initialize means the handler adds no menu, so
                        // QueryContextMenu is not called.
                        if (handler.Initialize(paths))
                        {
                            Print(handler.QueryContextMenu(), "    ");
                        }
                        else
                        {
                            Console.WriteLine("    (no menu)");
                        }
                    }
                    return 0;

                case "invoke":
                    foreach (ContextMenuExtension handler in LoadMenuHandlers(args[2]))
                    {
                        // Each handler is initialized and queried before it is invoked, because
                        // InvokeCommand searches only the menu that QueryContextMenu built. The
                        // first handler whose menu holds the verb, at any submenu depth, runs it,
                        // and its boolean result is printed.
                        if (handler.Initialize(new string[] { args[2] }) && handler.QueryContextMenu().FindItem(args[1]) != null)
                        {
                            Console.WriteLine(handler.GetType().Name + " " + args[1] + ": " + handler.InvokeCommand(args[1]));
                            return 0;
                        }
                    }
                    Console.WriteLine("no menu item " + args[1]);
                    return 1;
            }
            Console.WriteLine("usage: register <dll> | unregister <dll> | overlay <path> | menu <path> [<path> ...] | invoke <verb> <path>");
            return 2;
        }

        /// <summary>
        /// Calls the assembly's [ComRegisterFunction] or [ComUnregisterFunction] methods, as
        /// regasm does.
        /// </summary>
        public static void RunComRegistration(string dll, bool register)
        {
            // The register flag chooses whether the register or the unregister methods are called.
            Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            // Only the assembly's exported types are scanned, but static methods of any visibility
            // count.
            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(dll)).GetExportedTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.IsDefined(attribute, false))
                    {
                        // Each marked method is static, so it is invoked with a null target and
                        // receives the type it is declared on.
                        method.Invoke(null, new object[] { type });
                    }
                }
            }
        }

        /// <summary>
        /// Creates each handler registered under the key, in the order of their key names.
        /// </summary>
        public static List<T> LoadHandlers<T>(string keyName)
        {
            List<T> handlers = new List<T>();
            // Keys are read under the current user, where registration writes them. A missing
            // parent key yields an empty list.
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(keyName))
            {
                string[] names = parent == null ? new string[0] : parent.GetSubKeyNames();
                // Ordinal sorting places a name with leading spaces ahead of the same name without
                // them, because a space sorts below letters and digits.
                Array.Sort(names, StringComparer.Ordinal);
                foreach (string name in names)
                {
                    using (RegistryKey key = parent.OpenSubKey(name))
                    {
                        // The Assembly and Class values that registration wrote are used to load
                        // the DLL and create the class, and the new object is cast to T.
                        handlers.Add((T)Assembly.LoadFrom((string)key.GetValue("Assembly")).CreateInstance((string)key.GetValue("Class")));
                    }
                }
            }
            return handlers;
        }

        /// <summary>
        /// The handlers registered for "Folder" when the path is a folder, for "*" otherwise.
        /// </summary>
        public static List<ContextMenuExtension> LoadMenuHandlers(string path)
        {
            // A path that is an existing directory selects the "Folder" handlers; any other path,
            // including one that does not exist, selects "*".
            return LoadHandlers<ContextMenuExtension>(ContextMenuExtension.HandlersKey(Directory.Exists(path) ? "Folder" : "*"));
        }

        /// <summary>
        /// The first overlay handler that shows its badge on the path, or null.
        /// </summary>
        public static OverlayIconExtension FindOverlay(string path)
        {
            // A path that does not exist is passed with attributes 0.
            int attributes = File.Exists(path) || Directory.Exists(path) ? (int)File.GetAttributes(path) : 0;
            // Handlers are tried in sorted key-name order, so the earliest name that claims the
            // path wins.
            foreach (OverlayIconExtension handler in LoadHandlers<OverlayIconExtension>(ShellExtension.OverlayIdentifiersKey))
            {
                if (handler.IsMemberOf(path, attributes))
                {
                    return handler;
                }
            }
            return null;
        }

        /// <summary>
        /// Prints separators as "----" and each item's verb in brackets when it has one. It
        /// recurses into submenus, indenting four more spaces per level.
        /// </summary>
        static void Print(ShellMenu menu, string indent)
        {
            foreach (ShellMenuItem item in menu.Items)
            {
                Console.WriteLine(indent + (item.Separator ? "----" : item.Text + (item.Verb == null ? "" : " [" + item.Verb + "]")));
                if (item.HasSubMenu)
                {
                    Print(item.SubMenu, indent + "    ");
                }
            }
        }
    }
}
