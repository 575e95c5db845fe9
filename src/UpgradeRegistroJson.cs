/*
 * Converts objects to and from indented JSON with Newtonsoft, using only public instance fields
 * and ignoring properties. Gravar and Ler share one settings object, so whatever Gravar writes is
 * read back under the same rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    internal static class UpgradeRegistroJson
    {
        private static readonly JsonSerializerSettings opcoes = new JsonSerializerSettings
        {
            ContractResolver = new Campos(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Formatting = Formatting.Indented,
            MaxDepth = 32
        };

        internal static string Gravar(object valor) => JsonConvert.SerializeObject(valor, opcoes);
        internal static T Ler<T>(string json) => JsonConvert.DeserializeObject<T>(json, opcoes);

        private sealed class Campos : DefaultContractResolver
        {
            /// <summary>
            /// Each field is marked readable and writable, so readonly public fields are written
            /// and filled back too, while non-public fields and all properties are skipped.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type t, MemberSerialization m) =>
                t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Select(f => { var p = CreateProperty(f, m); p.Readable = p.Writable = true; return p; })
                    .ToList();
        }
    }
}
