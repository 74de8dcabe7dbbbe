/*
 * Registers the assembly's shell extension classes with Windows when the assembly is registered
 * for COM, and removes them when it is unregistered. Register and UnRegister each pass the same
 * six types to the EZShellExtensions helpers: two context-menu classes and four overlay-icon
 * classes.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace CloudSyncExtension
{
    public class ComReg
    {
        public ComReg()
        {
        }

		/// <summary>
		/// The Type argument is ignored and a fixed list is used. That list must match the one in
		/// UnRegister, or a class registered here would stay behind after uninstall.
		/// </summary>
		[ComRegisterFunction]
        public static void Register(Type t)
        {
			LogicNP.EZShellExtensions.ContextMenuExtension.RegisterExtension(typeof(RightClickExtension));
			LogicNP.EZShellExtensions.ContextMenuExtension.RegisterExtension(typeof(RightClickExtensionDir));
			LogicNP.EZShellExtensions.OverlayIconExtension.RegisterExtension(typeof(aaaOverlayExtensionModified));
			LogicNP.EZShellExtensions.OverlayIconExtension.RegisterExtension(typeof(aaaOverlayExtension));
			LogicNP.EZShellExtensions.OverlayIconExtension.RegisterExtension(typeof(aaaOverlayExtensionConflict));
			LogicNP.EZShellExtensions.OverlayIconExtension.RegisterExtension(typeof(aaaOverlayLockExtension));
        }

		[ComUnregisterFunction]
		public static void UnRegister(Type t)
        {
			LogicNP.EZShellExtensions.ContextMenuExtension.UnRegisterExtension(typeof(RightClickExtension));
			LogicNP.EZShellExtensions.ContextMenuExtension.UnRegisterExtension(typeof(RightClickExtensionDir));
			LogicNP.EZShellExtensions.OverlayIconExtension.UnRegisterExtension(typeof(aaaOverlayExtensionModified));
			LogicNP.EZShellExtensions.OverlayIconExtension.UnRegisterExtension(typeof(aaaOverlayExtension));
			LogicNP.EZShellExtensions.OverlayIconExtension.UnRegisterExtension(typeof(aaaOverlayExtensionConflict));
			LogicNP.EZShellExtensions.OverlayIconExtension.UnRegisterExtension(typeof(aaaOverlayLockExtension));
        }
    }
}
