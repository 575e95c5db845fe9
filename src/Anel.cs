/*
 * Draws one red ground ring around a point by copying the area-marker settings of the game's
 * guard_stone prefab into a single CircleProjector. Mostrar creates the object on first use and
 * moves it on every call, but rebuilds segments only when the radius changes by 0.02 or more.
 * After each rebuild, Pintar moves every segment renderer onto one shared red material copied from
 * the first renderer found. Esconder destroys the object and resets the cached radius, so the next
 * Mostrar starts from scratch.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Architect
{
    internal static class Anel
    {
        private static GameObject go;
        private static CircleProjector cp;
        private static Material vermelho;
        /// <summary>
        /// Sentinel meaning no segments have been built, so a first Mostrar with any non-negative
        /// radius rebuilds.
        /// </summary>
        private static float raioFeito = -1f;

        private static readonly MethodInfo mCriar = AccessTools.Method(typeof(CircleProjector), "CreateSegments");

        private static bool Criar()
        {
            GameObject pedra = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("guard_stone")
                : null;
            PrivateArea area = pedra != null ? pedra.GetComponent<PrivateArea>() : null;
            CircleProjector modelo = area != null ? area.m_areaMarker : null;
            // Without the guard stone's marker there is nothing to copy, so Mostrar draws nothing
            // and tries to create the ring again on its next call.
            if (modelo == null || modelo.m_prefab == null)
                return false;

            go = new GameObject("Architect_Anel");
            // The object is kept inactive while the projector fields are copied, so the
            // component's activation-time code runs only after they are in place.
            go.SetActive(false);
            cp = go.AddComponent<CircleProjector>();
            cp.m_prefab = modelo.m_prefab;
            cp.m_mask = modelo.m_mask;
            cp.m_speed = modelo.m_speed;
            cp.m_radius = 1f;
            cp.m_nrOfSegments = 8;
            go.SetActive(true);
            raioFeito = -1f;
            return true;
        }

        private static void Pintar()
        {
            foreach (Transform filho in go.transform)
            {
                Renderer[] renderers = filho.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in renderers)
                {
                    // The red material is created once and cached in a static field, so later
                    // rebuilds and later rings reuse it; Esconder does not clear it.
                    if (vermelho == null)
                    {
                        // Cópia do material original, tingida nas propriedades
                        // de cor que o shader tiver.
                        vermelho = new Material(r.sharedMaterial);
                        Color c = new Color(1f, 0.12f, 0.08f, 1f);
                        if (vermelho.HasProperty("_Color"))
                            vermelho.color = c;
                        if (vermelho.HasProperty("_EmissionColor"))
                        {
                            vermelho.EnableKeyword("_EMISSION");
                            vermelho.SetColor("_EmissionColor", c * 1.5f);
                        }
                    }
                    r.sharedMaterial = vermelho;
                }
            }
        }

        internal static void Mostrar(Vector3 centro, float raio)
        {
            if (go == null && !Criar())
                return;

            go.transform.position = centro;
            if (Mathf.Abs(raio - raioFeito) < 0.02f)
                return;

            raioFeito = raio;
            // Example: radius 10 gives round(52.36) = 52 segments, radius 50 gives 262 and is
            // clamped to 220, and radius 1 gives 5 and is raised to 8.
            cp.m_radius = raio;
            // ~1.2 m entre segmentos; a circunferência real cresce com o raio.
            cp.m_nrOfSegments = Mathf.Clamp(
                Mathf.RoundToInt(2f * Mathf.PI * raio / 1.2f), 8, 220);
            if (mCriar != null)
            {
                // CreateSegments is called by reflection. Any exception is ignored and painting
                // still runs.
                try { mCriar.Invoke(cp, null); }
                catch { }
            }
            // Repainted after each rebuild because the new segments are spawned from the copied
            // prefab with its own material.
            Pintar();
        }

        internal static void Esconder()
        {
            if (go != null)
                UnityEngine.Object.Destroy(go);
            go = null;
            cp = null;
            raioFeito = -1f;
        }
    }
}
