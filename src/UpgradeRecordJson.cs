/*
 * Saves records as indented JSON and reads them back, mapping only public instance fields. Read
 * parses the text into a JToken tree first. Upgrade then renames every key found in legacyKeys to
 * the name it maps to, throughout the tree. Only after that is the tree deserialized, so records
 * written with those keys load into the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Architect
{
  internal static class UpgradeRecordJson
  {
    /// <summary>
    /// Non-public parameterless constructors are allowed, so record types need not expose a public
    /// one.
    /// </summary>
    private static readonly JsonSerializerSettings options =
      new JsonSerializerSettings
      {
        ContractResolver = new Fields(),
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        Formatting = Formatting.Indented,
        MaxDepth = 32
      };

    internal static string Save(object value) =>
      JsonConvert.SerializeObject(value, options);

    private static void Upgrade(JToken t)
    {
      var o = t as JObject;
      if (o != null)
      {
        // ToList snapshots the properties because Replace changes the collection while it is being
        // walked. A key is renamed only when its new name is absent: {"nome":"a"} becomes
        // {"name":"a"}, but when nome and name are both present, nome is left as it is.
        foreach (var p in o.Properties().ToList())
        {
          string novo;
          if (legacyKeys.TryGetValue(p.Name, out novo) && o[novo] == null)
            p.Replace(new JProperty(novo, p.Value));
        }
        // Recursion runs after renaming, on the renamed values, so nested objects and objects
        // inside arrays are upgraded too; plain values end the recursion.
        foreach (var p in o.Properties()) Upgrade(p.Value);
        return;
      }
      var a = t as JArray;
      if (a != null) foreach (var item in a) Upgrade(item);
    }

    internal static T Read<T>(string json)
    {
      var token = JToken.Parse(json);
      Upgrade(token);
      return token.ToObject<T>(JsonSerializer.Create(options));
    }

    private sealed class Fields : DefaultContractResolver
    {
      protected override IList<JsonProperty> CreateProperties(
        Type t,
        Newtonsoft.Json.MemberSerialization m
      ) =>
        t.GetFields(
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.Instance
          )
          .Select(f =>
          {
            var p = CreateProperty(f, m);
            // Every public instance field is exposed for both reading and writing, whatever the
            // default resolver decided; properties and non-public fields are never serialized.
            p.Readable = p.Writable = true;
            return p;
          })
          .ToList();
    }

    /// <summary>
    /// Declared after options, but only read inside Upgrade, so static initialization order does
    /// not matter here.
    /// </summary>
    private static readonly Dictionary<string, string> legacyKeys =
      new Dictionary<string, string>
      {
        { "acrescimos", "addedExtras" },
        { "ancGiro", "anchorRotation" },
        { "ancX", "anchorX" },
        { "ancZ", "anchorZ" },
        { "angulo", "angle" },
        { "anterior", "previous" },
        { "antigas", "oldItems" },
        { "arquivo", "file" },
        { "bancada", "bench" },
        { "caixasOriginais", "originalBoxes" },
        { "centro", "center" },
        { "creditoRecuperado", "recoveredCredit" },
        { "custoNovo", "newCost" },
        { "dados", "data" },
        { "deslocX", "offsetX" },
        { "deslocZ", "offsetZ" },
        { "destino", "destination" },
        { "estacoes", "stations" },
        { "estoqueAntes", "stockBefore" },
        { "estoqueConferido", "verifiedStock" },
        { "estoqueReciclado", "recycledStock" },
        { "estruturaPecas", "structurePieces" },
        { "faltam", "areMissing" },
        { "faltamEstrutura", "missingStructureItems" },
        { "fase", "phase" },
        { "forma", "shape" },
        { "giroAnterior", "previousRotation" },
        { "giroDestino", "targetRotation" },
        { "giroExtra", "extraRotation" },
        { "inventario", "inventory" },
        { "jogador", "player" },
        { "largura", "width" },
        { "mesmoLugar", "samePlace" },
        { "mundo", "world" },
        { "necessario", "needed" },
        { "nome", "name" },
        { "novas", "newOnes" },
        { "obra", "build" },
        { "orcamentoExato", "exactBudget" },
        { "pago", "paid" },
        { "pecas", "pieces" },
        { "posFixa", "fixedPos" },
        { "profundidade", "depthValue" },
        { "quantidade", "quantity" },
        { "raio", "radius" },
        { "recuperavel", "recoverable" },
        { "retangular", "rectangular" },
        { "retirada", "removal" },
        { "saldoFinal", "finalBalance" },
        { "sobras", "leftovers" },
        { "virar", "turn" }
      };
  }
}
