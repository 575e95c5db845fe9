/*
 * Puts blueprint building, dismantling and terrain resets behind an authorization round trip, with
 * one reusable request slot (Pedido) for each kind. A Pedir* call builds a package from the
 * caller's arguments and hashes it. It then either runs the matching local validation right away
 * (local session) or sends the package to the server by routed RPC. Resposta stores a server reply
 * only when its id and digest match the pending slot. Callers poll Respondeu* and then call
 * Consumir* with the same arguments. The package is rebuilt there, so any change since the request
 * fails the digest check. PermitirPeca asks the RecipeGate plugin through cached reflection.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
	static class Gate
	{
		/// <summary>
		/// Upper bound on list sizes in the local validations; a longer list is rejected outright.
		/// </summary>
		internal const int MaxPecas = 20000;
		const string ReqObra = "Architect_ValidarObra_v2";
		const string RespObra = "Architect_ObraValidada_v2";
		const string ReqDesmonte = "Architect_ValidarDesmonte_v1";
		const string RespDesmonte = "Architect_DesmonteValidado_v1";
		const string ReqReset = TerrainResetRule.Request;
		const string RespReset = TerrainResetRule.Response;
		/// <summary>
		/// State of one outstanding request; a null id means nothing is pending, and digest is the
		/// hash of the package that was sent.
		/// </summary>
		class Pedido
		{
			internal string id, digest, respostaDigest, erro;
			internal bool recebeu, permitiu, local;
			internal float respondeuEm;
			internal Func<string> validarLocal;
		}
		/// <summary>
		/// RPC instance the response handlers are registered on, compared by reference so that a
		/// new ZRoutedRpc instance triggers re-registration.
		/// </summary>
		static ZRoutedRpc rede;
		static readonly Pedido obra = new Pedido(), desmonte = new Pedido();
		static readonly Pedido reset = new Pedido();
		/// <summary>
		/// Reflection handles into RecipeGate, resolved once for each loaded plugin assembly and
		/// reused until that assembly changes.
		/// </summary>
		static MethodInfo travarPeca, ligado;
		static FieldInfo pronto;
		static Assembly assembly;
		static Action<long, ZPackage> cn, co;
		/// <summary>
		/// True only when none of the three components is NaN or infinite.
		/// </summary>
		internal static bool Finita(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
		/// <summary>
		/// Succeeds only when the plugin is found, its members resolve, Ligado returns true and
		/// Mapa.Pronto is true; a missing plugin or a false Pronto keeps the default "loading"
		/// reason. Any reflection or cast failure becomes a failure message instead of an
		/// exception.
		/// </summary>
		static bool Preparar(out string motivo)
		{
			motivo = "RecipeGate indisponivel ou ainda carregando";
			try
			{
				if (!Chainloader.PluginInfos.TryGetValue("aldarix.recipegate", out var info) || info.Instance == null) return false;
				var a = info.Instance.GetType().Assembly;
				if (assembly != a)
				{
					assembly = a;
					var trava = a.GetType("RecipeGate.Trava", true);
					var plugin = a.GetType("RecipeGate.RecipeGatePlugin", true);
					var mapa = a.GetType("RecipeGate.Mapa", true);
					travarPeca = AccessTools.Method(trava, "TrancadaPeca", new[] { typeof(Piece) });
					ligado = AccessTools.Method(plugin, "Ligado");
					pronto = AccessTools.Field(mapa, "Pronto");
				}
				if (travarPeca == null || ligado == null || pronto == null) return false;
				if (!(bool)ligado.Invoke(null, null))
				{
					motivo = "RecipeGate precisa estar ativo para autorizar a obra";
					return false;
				}
				if (!(bool)pronto.GetValue(null)) return false;
				motivo = null;
				return true;
			}
			catch (Exception e) { motivo = "falha ao consultar RecipeGate: " + e.GetBaseException().Message; return false; }
		}
		/// <summary>
		/// In a local session the RecipeGate lookup and the m_enabled check are skipped and only
		/// the recipe is checked. A zero-amount entry with no item passes, but a negative amount
		/// fails.
		/// </summary>
		internal static bool PermitirPeca(Piece p, out string motivo)
		{
			motivo = null;
			if (!Net.Local && !Preparar(out motivo)) return false;
			try
			{
				if (p == null || (!Net.Local && !p.m_enabled)) { motivo = "peca ausente ou desativada"; return false; }
				if (!Net.Local && (bool)travarPeca.Invoke(null, new object[] { p })) { motivo = "RecipeGate bloqueia " + p.gameObject.name; return false; }
				if (p.m_resources == null) { motivo = "receita de materiais ausente"; return false; }
				foreach (var r in p.m_resources)
				{
					if (r.m_amount < 0) { motivo = "custo de material invalido"; return false; }
					if (r.m_amount > 0 && r.m_resItem == null) { motivo = "material desconhecido"; return false; }
				}
				motivo = null;
				return true;
			}
			catch (Exception e) { motivo = "RecipeGate nao confirmou permissao: " + e.GetBaseException().Message; return false; }
		}
		internal static void Registrar()
		{
			// No work when there is no RPC instance or the handlers already sit on the current
			// one; otherwise the old handlers are removed first.
			if (ZRoutedRpc.instance == null || rede == ZRoutedRpc.instance) return;
			Desregistrar();
			rede = ZRoutedRpc.instance;
			rede.Register<ZPackage>(RespObra, (s, p) => Resposta(obra, s, p));
			rede.Register<ZPackage>(RespDesmonte, (s, p) => Resposta(desmonte, s, p));
			rede.Register<ZPackage>(RespReset, (s, p) => Resposta(reset, s, p));
		}
		/// <summary>
		/// Removes the three handlers by editing ZRoutedRpc.m_functions directly, keyed by each
		/// name's stable hash. Clearing the slot ids means a request made on the old connection can
		/// no longer be consumed.
		/// </summary>
		internal static void Desregistrar()
		{
			reset.id = null;
			if (rede != null)
			{
				var field = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
				if (!(field?.GetValue(rede) is System.Collections.IDictionary functions)) { rede = null; obra.id = null; desmonte.id = null; return; }
				functions.Remove(RespObra.GetStableHashCode());
				functions.Remove(RespDesmonte.GetStableHashCode());
				functions.Remove(RespReset.GetStableHashCode());
			}
			rede = null; obra.id = null; desmonte.id = null;
		}
		/// <summary>
		/// Digest of the exact package bytes, so the same arguments give the same digest on both
		/// sides.
		/// </summary>
		static string Hash(ZPackage p) { return Plugin.Hash(Convert.ToBase64String(p.GetArray())); }
		/// <summary>
		/// Throws when a piece has no valid net view; Enviar and Fechar turn that into a failed
		/// request.
		/// </summary>
		static string Uid(Piece pc)
		{
			ZNetView z = pc == null ? null : pc.GetComponent<ZNetView>();
			if (z == null || !z.IsValid()) throw new Exception("pecas mudaram");
			return z.GetZDO().m_uid.ToString();
		}
		// A fronteira carrega uids estáveis das peças e o hash é conferido nos dois lados.
		static ZPackage PacoteObra(string id, System.Collections.Generic.List<BlueprintPart> pecas, System.Collections.Generic.List<Piece> demolir)
		{
			var p = new ZPackage();
			p.Write(id);
			p.Write(pecas.Count);
			foreach (var c in pecas) { p.Write(c.Name); p.Write(c.Pos); p.Write(c.Rot); }
			p.Write(demolir.Count);
			foreach (var d in demolir) p.Write(Uid(d));
			return p;
		}
		// O servidor (TerrainResetRequest) le exatamente id, centro e raio, nada depois.
		static ZPackage PacoteReset(string id, Vector3 centro, float raio)
		{
			var p = new ZPackage(); p.Write(id); p.Write(centro); p.Write(raio);
			return p;
		}
		/// <summary>
		/// Layout: id, centre, radius, count, then one uid for each piece.
		/// </summary>
		static ZPackage PacoteDesmonte(string id, Vector3 centro, float raio, System.Collections.Generic.List<Piece> pecas)
		{
			var p = new ZPackage(); p.Write(id); p.Write(centro); p.Write(raio); p.Write(pecas.Count);
			foreach (var d in pecas) p.Write(Uid(d));
			return p;
		}
		/// <summary>
		/// Every call makes a fresh id, so a late reply to an earlier request fails the id check in
		/// Resposta. Locally the result is recorded at once, using the package's own digest as the
		/// reply digest. Remotely, if no RPC instance exists, nothing is sent and the slot stays
		/// unanswered with "servidor nao respondeu". A build or hash exception marks the slot
		/// answered and refused.
		/// </summary>
		static string Enviar(Pedido q, string req, Func<string, ZPackage> pacote, Func<string> validarLocal)
		{
			Registrar();
			q.id = Guid.NewGuid().ToString("N"); q.recebeu = false; q.permitiu = false; q.erro = "servidor nao respondeu"; q.respostaDigest = null;
			q.local = Net.Local; q.validarLocal = validarLocal;
			try
			{
				var p = pacote(q.id); q.digest = Hash(p);
				if (q.local) { q.erro = validarLocal(); q.permitiu = q.erro == null; q.recebeu = true; q.respostaDigest = q.digest; q.respondeuEm = Time.time; }
				else if (rede != null) rede.InvokeRoutedRPC(Net.ServerId(), req, p);
			}
			catch (Exception e) { q.recebeu = true; q.erro = e.Message; }
			return q.id;
		}
		/// <summary>
		/// Every condition must hold: same session mode, matching id, an allowing reply no older
		/// than 5 s of Time.time, and a package rebuilt from the current arguments with the same
		/// hash. Net.Released must also pass, and locally the validation runs again. The slot is
		/// cleared whatever the outcome, so each id can be consumed once.
		/// </summary>
		static bool Fechar(Pedido q, string id, Func<string, ZPackage> pacote, out string motivo)
		{
			motivo = q.erro ?? "autorizacao ausente"; bool ok = false;
			try { ok = SessionRule.SameMode(q.local, Net.Local) && id == q.id && q.recebeu && q.permitiu && Time.time - q.respondeuEm <= 5f && q.respostaDigest == q.digest && Hash(pacote(id)) == q.digest && Net.Released() && (!q.local || q.validarLocal() == null); }
			catch (Exception e) { motivo = e.Message; }
			if (!ok && q.permitiu) motivo = "pedido mudou ou autorizacao expirou";
			q.id = null; q.recebeu = false; q.permitiu = false;
			return ok;
		}
		/// <summary>
		/// Ignores replies in a local session, replies from anyone but the server, and replies when
		/// nothing is pending. A reply reads id, digest, bool; a mismatched id or digest is dropped
		/// silently and the slot stays pending, while a malformed reply counts as a refusal.
		/// </summary>
		static void Resposta(Pedido q, long sender, ZPackage p)
		{
			if (Net.Local || q.local || sender != Net.ServerId() || q.id == null) return;
			try
			{
				string rid = p.ReadString(), remoteDigest = p.ReadString();
				bool permitiu = p.ReadBool();
				if (rid != q.id || remoteDigest != q.digest) return;
				q.respostaDigest = remoteDigest;
				q.permitiu = permitiu;
				q.erro = permitiu ? null : "servidor nao autorizou";
				q.recebeu = true; q.respondeuEm = Time.time;
			}
			catch { q.permitiu = false; q.recebeu = true; q.erro = "resposta invalida do servidor"; }
		}
		static string ValidarLocal(System.Collections.Generic.List<BlueprintPart> construir, System.Collections.Generic.List<Piece> remover)
		{
			if (!Net.Local || Player.m_localPlayer == null) return "Sessão local indisponível";
			string problema; if (construir == null || construir.Count == 0 || construir.Count > MaxPecas) return "Lista de peças inválida";
			foreach (var c in construir)
			{
				if (c == null || !Finita(c.Pos) || !PermitirPeca(c.Piece, out problema)) return "Peça inválida ou desativada";
				if (!PrivateArea.CheckAccess(c.Pos, 0f, false, false)) return "Área protegida";
			}
			return ValidarRemocoesLocais(remover);
		}
		/// <summary>
		/// Duplicates are refused via the HashSet, and only the local player's own removable pieces
		/// pass. Any container in the piece must be idle and empty. An empty list is accepted.
		/// </summary>
		static string ValidarRemocoesLocais(System.Collections.Generic.List<Piece> remover)
		{
			if (!Net.Local || remover == null || remover.Count > MaxPecas) return "Lista de remoção inválida";
			var vistas = new System.Collections.Generic.HashSet<Piece>();
			foreach (var d in remover)
			{
				if (d == null || !vistas.Add(d) || !d.m_canBeRemoved || !d.IsPlacedByPlayer() || d.GetCreator() != Player.m_localPlayer.GetPlayerID()) return "Peça alheia ou não removível";
				ZNetView z = d.GetComponent<ZNetView>(); if (z == null || !z.IsValid() || !PrivateArea.CheckAccess(d.transform.position, 0f, false, false)) return "Peça inválida ou protegida";
				Container chao = d.GetComponentInChildren<Container>(); if (chao != null && (chao.IsInUse() || chao.GetInventory() == null || chao.GetInventory().NrOfItems() > 0)) return "Baú com conteúdo ou em uso";
			}
			return null;
		}
		/// <summary>
		/// Radius must lie in (0, 200]. Distance is horizontal only: a piece at (3, 10, 4) with
		/// centre at the origin is 5 away and passes a radius of 5. Containers only need to be idle
		/// here; DismantleBenches has the final say.
		/// </summary>
		static string ValidarDesmonteLocal(Vector3 centro, float raio, System.Collections.Generic.List<Piece> pecas)
		{
			if (!Finita(centro) || float.IsNaN(raio) || float.IsInfinity(raio) || raio <= 0f || raio > 200f) return "Área inválida"; if (!Net.Local || Player.m_localPlayer == null || pecas == null || pecas.Count > MaxPecas) return "Sessão local indisponível";
			var vistas = new System.Collections.Generic.HashSet<Piece>();
			foreach (var d in pecas) { if (d == null || !vistas.Add(d) || !d.m_canBeRemoved || d.GetCreator() != Player.m_localPlayer.GetPlayerID()) return "Peça alheia ou não removível"; Vector3 q = d.transform.position - centro; q.y = 0f; if (q.magnitude > raio || !PrivateArea.CheckAccess(d.transform.position, 0f, false, false)) return "Peça fora da área ou protegida"; ZNetView z = d.GetComponent<ZNetView>(); if (z == null || !z.IsValid()) return "Peça inválida"; Container ch = d.GetComponentInChildren<Container>(); if (ch != null && ch.IsInUse()) return "Baú em uso"; }
			return DismantleBenches.Message(pecas, Build.Name);
		}
		/// <summary>
		/// Local session: the same checks the server makes for a reset (admin, a valid circle within
		/// reach of the player, the whole circle on the spawn island).
		/// </summary>
		static string ValidarResetLocal(Vector3 centro, float raio)
		{
			if (!Net.Local || !Net.Admin || Player.m_localPlayer == null) return "Reset exclusivo para admin";
			if (!Finita(centro) || !TerrainResetRule.Valid(centro.x, centro.z, raio) || Vector3.Distance(Player.m_localPlayer.transform.position, centro) > TerrainResetRule.MaxDistance) return "Área inválida ou distante";
			if (!LocalIsland.Allows(centro, raio)) return "Fora da ilha de spawn";
			return null;
		}
		internal static string Pedir(System.Collections.Generic.List<BlueprintPart> pecas, System.Collections.Generic.List<Piece> demolir) { return Enviar(obra, ReqObra, id => PacoteObra(id, pecas, demolir), () => ValidarLocal(pecas, demolir)); }
		/// <summary>
		/// True only for the current build request once a reply or local result has been recorded.
		/// </summary>
		internal static bool Respondeu(string id) { return id == obra.id && obra.recebeu; }
		internal static bool Consumir(string id, System.Collections.Generic.List<BlueprintPart> pecas, System.Collections.Generic.List<Piece> demolir, out string motivo) { return Fechar(obra, id, i => PacoteObra(i, pecas, demolir), out motivo); }
		internal static string PedirDesmonte(Vector3 centro, float raio, System.Collections.Generic.List<Piece> pecas) { return Enviar(desmonte, ReqDesmonte, id => PacoteDesmonte(id, centro, raio, pecas), () => ValidarDesmonteLocal(centro, raio, pecas)); }
		internal static bool RespondeuDesmonte(string id) { return id == desmonte.id && desmonte.recebeu; }
		internal static string PedirReset(Vector3 centro, float raio) { return Enviar(reset, ReqReset, id => PacoteReset(id, centro, raio), () => ValidarResetLocal(centro, raio)); }
		internal static bool RespondeuReset(string id) { return id == reset.id && reset.recebeu; }
		internal static bool ConsumirReset(string id, Vector3 centro, float raio, out string motivo) { return Fechar(reset, id, i => PacoteReset(i, centro, raio), out motivo); }
		internal static bool ConsumirDesmonte(string id, Vector3 centro, float raio, System.Collections.Generic.List<Piece> pecas, out string motivo) { return Fechar(desmonte, id, i => PacoteDesmonte(i, centro, raio, pecas), out motivo); }
	}
}
