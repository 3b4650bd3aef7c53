/*
 * Windows hook callback taking the hook code plus two message arguments.
 */
using System;

namespace Flux.Win32;

internal delegate IntPtr HookProcedure(int nCode, nint wParam, nint lParam);
