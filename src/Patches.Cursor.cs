/*
 * Frees the cursor while the mod's menus or a vanilla modal are up, and keeps the Windows cursor
 * hidden while the game holds it locked. The prefix skips GameCamera.UpdateMouseCapture when any
 * such flag is set. The postfix runs either way and brings the native show count into line,
 * counting each hide so RestaurarNativo can undo exactly that many.
 */
using System;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace Architect;

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MouseSolto
{
    /// <summary>
    /// Mirrors the Win32 CURSORINFO layout; tamanho must hold the struct size before GetCursorInfo
    /// is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InfoCursor
    {
        public int tamanho;
        public int flags;
        public IntPtr cursor;

        public int x;
        public int y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref InfoCursor info);

    [DllImport("user32.dll")]
    private static extern int ShowCursor(bool mostrar);

    /// <summary>
    /// Hides issued through ShowCursor(false) that have not yet been undone.
    /// </summary>
    private static int ocultacoesNativas;

    private static bool Prefix()
    {
        bool ui = Seletor.Aberto || CopiarBlueprint.Nomeando || Desmontar.Confirmando ||
            BancadaObra.MenuAberto || ConfirmacaoVanilla.Modal;
        if (!ui) return true;
        // A selector left open without MontarNaMao is closed, and capture runs normally unless
        // another menu still needs the cursor.
        if (Seletor.Aberto && !Ferramentas.MontarNaMao())
        {
            Seletor.Fechar();
            if (!(CopiarBlueprint.Nomeando || Desmontar.Confirmando || BancadaObra.MenuAberto ||
                ConfirmacaoVanilla.Modal)) return true;
        }
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }

    private static void Postfix()
    {
        SincronizarNativo();
    }

    internal static void RestaurarNativo()
    {
        while (ocultacoesNativas > 0)
        {
            ShowCursor(true);
            ocultacoesNativas--;
        }
    }

    internal static void SincronizarNativo()
    {
        if (!Application.isFocused || ZCursor.IsVisible || Cursor.lockState != CursorLockMode.Locked)
        {
            RestaurarNativo();
            return;
        }
        InfoCursor info = new InfoCursor { tamanho = Marshal.SizeOf<InfoCursor>() };
        // Flag bit 1 means the cursor is showing. ShowCursor returns the display counter, and the
        // cursor hides once that counter is negative, so hiding is tried at most 16 times.
        if (!GetCursorInfo(ref info) || (info.flags & 0x00000001) == 0) return;
        for (int i = 0; i < 16; i++)
        {
            int exibicoes = ShowCursor(false);
            ocultacoesNativas++;
            if (exibicoes < 0) return;
        }
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class SemControle
{
    /// <summary>
    /// BancadaObra.MenuAberto is not checked here, so player input still goes through with that
    /// menu open.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (Seletor.Aberto || CopiarBlueprint.Nomeando || Desmontar.Confirmando ||
            ConfirmacaoVanilla.Modal) __result = false;
    }
}
