// Stand-in for the commercial shell-extension library (LogicNP.EZShellExtensions) that turns the
// extension's classes into Windows Explorer handlers. It holds only the members that the extension
// calls, plus the calls that Explorer makes through COM, as public methods for a host program.
// Registration writes real entries to the current user's registry so that another process can
// find and load the handlers.
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;

namespace LogicNP.EZShellExtensions
{
    /// <summary>
    /// Names a file type a context menu handler is registered for: "*" for every file, "Folder"
    /// for folders.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TargetExtensionAttribute : Attribute
    {
        public TargetExtensionAttribute(string extension, bool flag)
        {
            Extension = extension;
        }

        public string Extension { get; private set; }
    }

    /// <summary>
    /// The registry key name of a handler. Explorer orders overlay handlers by this name, so
    /// leading spaces are kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegistryKeyNameAttribute : Attribute
    {
        public RegistryKeyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Shared registration: one key per handler under HKEY_CURRENT_USER\Software\Classes, whose
    /// default value is the class id and whose "Class" and "Assembly" values name the class and
    /// the DLL that holds it.
    /// </summary>
    public abstract class ShellExtension
    {
        protected const string ClassesKey = @"Software\Classes";
        protected const string ContextMenuHandlersKey = @"shellex\ContextMenuHandlers";
        public const string OverlayIdentifiersKey = ClassesKey + @"\ShellIconOverlayIdentifiers";

        /// <summary>
        /// The key name of a handler: its RegistryKeyName attribute, else the class name.
        /// </summary>
        protected static string KeyName(Type t)
        {
            RegistryKeyNameAttribute name = (RegistryKeyNameAttribute)Attribute.GetCustomAttribute(t, typeof(RegistryKeyNameAttribute));
            return name != null ? name.Name : t.Name;
        }

        protected static void Register(Type t, IEnumerable<string> keys)
        {
            foreach (string keyName in keys)
            {
                // Disposing the key closes it, so the values are saved at once.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
                {
                    key.SetValue("", t.GUID.ToString("B").ToUpper());
                    key.SetValue("Class", t.FullName);
                    key.SetValue("Assembly", t.Assembly.Location);
                }
            }
        }

        protected static void Unregister(IEnumerable<string> keys)
        {
            foreach (string keyName in keys)
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }
    }

    public class GetMenuitemsEventArgs : EventArgs
    {
        public GetMenuitemsEventArgs(ShellMenu menu)
        {
            Menu = menu;
        }

        public ShellMenu Menu { get; private set; }
    }

    public class ExecuteItemEventArgs : EventArgs
    {
        public ExecuteItemEventArgs(ShellMenuItem menuItem)
        {
            MenuItem = menuItem;
        }

        public ShellMenuItem MenuItem { get; private set; }
    }

    public class IconFileAndIndexEventArgs : EventArgs
    {
        public string IconFile { get; set; }
    }

    public class ShellMenu
    {
        public ShellMenu()
        {
            Items = new List<ShellMenuItem>();
        }

        public List<ShellMenuItem> Items { get; private set; }

        public ShellMenuItem AddItem(string text)
        {
            return AddItem(text, null, null);
        }

        public ShellMenuItem AddItem(string text, string verb, string helpText)
        {
            ShellMenuItem item = new ShellMenuItem(text, verb, helpText);
            Items.Add(item);
            return item;
        }

        /// <summary>
        /// The item with this verb, in this menu or any submenu; null when there is none.
        /// </summary>
        public ShellMenuItem FindItem(string verb)
        {
            foreach (ShellMenuItem item in Items)
            {
                if (item.Verb == verb)
                {
                    return item;
                }
                ShellMenuItem found = item.HasSubMenu ? item.SubMenu.FindItem(verb) : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class ShellMenuItem
    {
        Bitmap m_bitmap;

        public ShellMenuItem(string text, string verb, string helpText)
        {
            Text = text;
            Verb = verb;
            HelpText = helpText;
        }

        public string Text { get; private set; }
        public string Verb { get; private set; }
        public string HelpText { get; private set; }
        public bool Separator { get; set; }
        public ShellMenu SubMenu { get; private set; }

        /// <summary>
        /// Setting it creates the submenu that SubMenu gives.
        /// </summary>
        public bool HasSubMenu
        {
            get { return SubMenu != null; }
            set { SubMenu = value ? (SubMenu ?? new ShellMenu()) : null; }
        }

        /// <summary>
        /// Keeps a copy, since the caller disposes its bitmap right after this call.
        /// </summary>
        public void SetBitmap(Bitmap bitmap)
        {
            m_bitmap = new Bitmap(bitmap);
        }
    }

    /// <summary>
    /// A context menu handler. Explorer calls Initialize with the selected paths, QueryContextMenu
    /// to build the menu, and InvokeCommand when an item of that menu is chosen.
    /// </summary>
    public abstract class ContextMenuExtension : ShellExtension
    {
        ShellMenu m_menu;

        public string[] TargetFiles { get; private set; }

        public static void RegisterExtension(Type t)
        {
            Register(t, HandlerKeys(t));
        }

        public static void UnRegisterExtension(Type t)
        {
            Unregister(HandlerKeys(t));
        }

        /// <summary>
        /// The key that holds the context menu handlers of a target, such as "*" or "Folder".
        /// </summary>
        public static string HandlersKey(string target)
        {
            return ClassesKey + "\\" + target + "\\" + ContextMenuHandlersKey;
        }

        /// <summary>
        /// One key under each target of the class's TargetExtension attributes.
        /// </summary>
        static IEnumerable<string> HandlerKeys(Type t)
        {
            foreach (TargetExtensionAttribute target in Attribute.GetCustomAttributes(t, typeof(TargetExtensionAttribute)))
            {
                yield return HandlersKey(target.Extension) + "\\" + KeyName(t);
            }
        }

        /// <summary>
        /// False means the handler adds no menu.
        /// </summary>
        public bool Initialize(string[] files)
        {
            TargetFiles = files;
            return OnInitialize();
        }

        public ShellMenu QueryContextMenu()
        {
            m_menu = new ShellMenu();
            OnGetMenuItems(new GetMenuitemsEventArgs(m_menu));
            return m_menu;
        }

        /// <summary>
        /// Runs the item with this verb of the menu that QueryContextMenu built; false when there
        /// is none.
        /// </summary>
        public bool InvokeCommand(string verb)
        {
            ShellMenuItem item = m_menu == null ? null : m_menu.FindItem(verb);
            return item != null && OnExecuteMenuItem(new ExecuteItemEventArgs(item));
        }

        protected virtual bool OnInitialize()
        {
            return true;
        }

        protected virtual void OnGetMenuItems(GetMenuitemsEventArgs e)
        {
        }

        protected virtual bool OnExecuteMenuItem(ExecuteItemEventArgs e)
        {
            return false;
        }
    }

    /// <summary>
    /// An overlay icon handler. Explorer calls GetOverlayInfo once for the icon file, and
    /// IsMemberOf for each item it shows.
    /// </summary>
    public abstract class OverlayIconExtension : ShellExtension
    {
        public static void RegisterExtension(Type t)
        {
            Register(t, new string[] { OverlayIdentifiersKey + "\\" + KeyName(t) });
        }

        public static void UnRegisterExtension(Type t)
        {
            Unregister(new string[] { OverlayIdentifiersKey + "\\" + KeyName(t) });
        }

        public bool IsMemberOf(string path, int attributes)
        {
            return OnShouldDisplayOverlayIcon(path, attributes);
        }

        /// <summary>
        /// The icon file, or null when the handler gives none.
        /// </summary>
        public string GetOverlayInfo()
        {
            IconFileAndIndexEventArgs e = new IconFileAndIndexEventArgs();
            return OnGetOverlayIconFileAndIndex(e) ? e.IconFile : null;
        }

        protected virtual bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            return false;
        }

        protected virtual bool OnGetOverlayIconFileAndIndex(IconFileAndIndexEventArgs e)
        {
            return false;
        }
    }
}
