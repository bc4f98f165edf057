/*
 * Declares the COM interop types for the Windows Shell link object. Creating a ShellLink with new
 * yields a COM object that is reached through IShellLinkW to read or set a shortcut's target,
 * arguments, working folder, description, hotkey, window mode and icon. Because every method
 * returns void, a failing HRESULT from the shell surfaces as a COMException rather than a return
 * code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DravaVex
{
    // declarações COM do atalho do Windows (.lnk); a interface é chamada por posição, então a ordem dos métodos importa
    static class Atalho
    {
        /// <summary>
        /// Being IUnknown-based, the vtable after QueryInterface, AddRef and Release begins at
        /// GetPath, so inserting, removing or reordering any member below would call the wrong
        /// native method.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        public interface IShellLinkW
        {
            /// <summary>
            /// The StringBuilder must have capacity for at least tamanho characters; dados may be
            /// IntPtr.Zero when no find data is wanted.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arquivo, int tamanho, IntPtr dados, int flags);
            void GetIDList(out IntPtr lista);
            void SetIDList(IntPtr lista);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder nome, int tamanho);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string nome);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pasta, int tamanho);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pasta);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder argumentos, int tamanho);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string argumentos);
            void GetHotkey(out short tecla);
            void SetHotkey(short tecla);
            void GetShowCmd(out int modo);
            void SetShowCmd(int modo);
            /// <summary>
            /// Fills caminho with the icon file and returns in indice which icon inside that file
            /// is used.
            /// </summary>
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder caminho, int tamanho, out int indice);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string caminho, int indice);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string caminho, int reservado);
            void Resolve(IntPtr janela, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string arquivo);
        }

        /// <summary>
        /// The empty body is enough: the runtime creates the object from this CLSID, and casting it
        /// to IShellLinkW performs the QueryInterface.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        public class ShellLink { }
    }
}
