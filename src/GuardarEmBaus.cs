/*
 * Moves an item stack into a list of inventories in order. The amount actually stored is measured
 * by totalling stack sizes before and after each AddItem. What could not be stored is returned, or
 * null when everything fit.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
	static class GuardarEmBaus
	{
		static long Quantidade(Inventory iv) { long q = 0; foreach (var i in iv.GetAllItems()) q += i.m_stack; return q; }
		// Tenta os baús em ordem e devolve o resto já contado pelo jogo.
		internal static ItemDrop.ItemData Transferir(List<Inventory> destinos, ItemDrop.ItemData origem)
		{
			// Works on a clone, whose m_stack is reduced as portions are stored.
			var restante = origem.Clone();
			foreach (var b in destinos)
			{
				if (b == null) continue;
				while (restante.m_stack > 0)
				{
					// Free space estimate is empty slots times the max stack plus room left in
					// stacks of the same name, quality and world level. Example: max 50, two empty
					// slots and one matching stack of 30 give 120; a remainder of 80 goes in as
					// 50, then 30.
					int max = Math.Max(1, restante.m_shared.m_maxStackSize);
					long espaco = (long)b.GetEmptySlots() * max;
					foreach (var s in b.GetAllItems())
						if (s.m_shared.m_name == restante.m_shared.m_name && s.m_quality == restante.m_quality && s.m_worldLevel == restante.m_worldLevel)
							espaco += Math.Max(0, max - s.m_stack);
					if (espaco <= 0) break;
					var parcela = restante.Clone(); parcela.m_stack = (int)Math.Min(Math.Min(restante.m_stack, max), espaco);
					long antes = Quantidade(b); b.AddItem(parcela); long guardado = Quantidade(b) - antes;
					// Guards against a count change that no single portion could explain.
					if (guardado < 0 || guardado > parcela.m_shared.m_maxStackSize || guardado > restante.m_stack) throw new InvalidOperationException("Contagem de transferência inválida.");
					// Zero stored means this inventory refused the item, so move on to the next
					// one.
					if (guardado == 0) break; restante.m_stack -= (int)guardado;
				}
				if (restante.m_stack == 0) return null;
			}
			return restante;
		}
	}
}
