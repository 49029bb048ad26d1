/*
 * Checks an order's manual-utilisation report and builds the composition of set products. For
 * product groups that need manual utilisation, the first method refreshes the order receipt, reads
 * the stored report for the organisation and order, and throws unless its status counts as sent or
 * successful. The second method handles sets that no order line yet belongs to and that have not
 * been asked about. It loads product cards for them and asks the user to confirm each set's parts.
 * For confirmed sets it creates or links component lines in _products and records the set's GTIN
 * in _setCompositionAsked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace ChestnyZnakCli;

public partial class SuzOrderWindow : UserControl
{
	/// <summary>
	/// Для групп с ручным нанесением: обновить квитанцию заказа и убедиться, что отчёт о нанесении отправлен.
	/// </summary>
	private async Task EnsureUtilisationCompletedAsync(OrderInfo order)
	{
		// Other product groups need no report check.
		if (!ProductGroupRules.RequiresManualUtilisation(ResolveOrderProductGroup(order)))
			return;
		await RefreshOrderReceiptAsync(order);
		// Without an order id, no report is loaded and the status passed on is null.
		Settings.SuzOrderReportState? report = string.IsNullOrWhiteSpace(order.OrderId) ? null : Settings.LoadSuzOrderReport(_organisationInn, order.OrderId);
		if (!IsReportSentOrSuccessful(report?.Status))
			throw new InvalidOperationException("Отчёт о нанесении по заказу ещё не отправлен или не принят.");
	}

	/// <summary>
	/// Подобрать состав новых наборов: карточки по API, подтверждение состава у пользователя, добавление компонент в заказ.
	/// </summary>
	private async Task RecalculateSetCompositionAsync()
	{
		/*Прячем пометки состава и флаги вопроса для наборов, исчезнувших из списка.*/
		_setCompositionAsked.RemoveWhere(gtin => _products.All(p => p.Gtin != gtin));
		// A set counts as new when no line lists its GTIN in SetParts and it has not been asked
		// about.
		var sets = _products.Where(p => p.IsSet && !_products.Any(c => c.SetParts.ContainsKey(p.Gtin)) && !_setCompositionAsked.Contains(p.Gtin)).ToList();
		if (sets.Count == 0)
		{
			// Components are still recalculated so that removed sets drop out.
			RecalculateSetComponents();
			return;
		}
		CreateBusy.Show(true);
		try
		{
			CreateStatusText.Text = "Проверка состава наборов…";
			// The cards for all new sets come from one request.
			Dictionary<string, ProductCardInfo> setCards = await LoadCardsAsync(sets.Select(s => s.Gtin).ToList());
			var unknown = new List<string>();
			var needed = new HashSet<string>(StringComparer.Ordinal);
			foreach (var set in sets)
			{
				ProductCardInfo? setCard = setCards.GetValueOrDefault(set.Gtin);
				// Parts with a blank GTIN or a quantity of zero or less are ignored.
				var parts = setCard?.SetGtins?.Where(x => !string.IsNullOrWhiteSpace(x.Gtin) && x.Quantity > 0).ToList();
				if (parts == null || parts.Count == 0)
				{
					// Sets without a usable card composition are listed in the status text at the
					// end.
					unknown.Add(set.Name);
					continue;
				}
				// GTINs are left-padded to 14 digits so they match order lines; for example,
				// 13-digit 4601234567890 becomes 04601234567890.
				foreach (var part in parts)
					needed.Add(part.Gtin.PadLeft(14, '0'));
			}
			/*Карточки компонент, которых нет в заказе, — одним запросом.*/
			var extra = needed.Where(g => _products.All(p => p.Gtin != g)).ToList();
			Dictionary<string, ProductCardInfo> componentCards = await LoadCardsAsync(extra);
			/*Новые наборы — спросить пользователя, сколько и какая продукция кладётся в набор.*/
			foreach (SuzOrderLine set in sets)
			{
				// The set is marked before the dialog, so it is not asked about again whatever the
				// answer.
				_setCompositionAsked.Add(set.Gtin);
				ProductCardInfo? setCard = setCards.GetValueOrDefault(set.Gtin);
				var parts = setCard?.SetGtins?.Where(x => !string.IsNullOrWhiteSpace(x.Gtin) && x.Quantity > 0).ToList() ?? [];
				if (parts.Count == 0)
					continue;
				string Describe(SetGtinItem part)
				{
					string compGtin = part.Gtin.PadLeft(14, '0');
					string compName = componentCards.GetValueOrDefault(compGtin)?.GoodName ?? _products.FirstOrDefault(p => p.Gtin == compGtin)?.Name ?? "Продукция " + compGtin;
					// Example: a set quantity of 10 and a part quantity of 3 give 30. A negative
					// set quantity counts as 0, and long keeps the product from overflowing.
					long compTotal = (long)Math.Max(0, set.Quantity) * part.Quantity;
					string total = set.Quantity > 0 ? $"{Environment.NewLine}Всего по заказу: {compTotal} шт." : "";
					return $"• {compName}{Environment.NewLine}   GTIN {compGtin} — {part.Quantity} шт.{total}";
				}
				string composition = string.Join(Environment.NewLine, parts.Select(Describe));
				if (MessageBox.Show(DialogOwner, "Для набора " + set.Name + ":" + Environment.NewLine + Environment.NewLine + "Состав по карточке ЧЗ:" + Environment.NewLine + Environment.NewLine + composition + Environment.NewLine + Environment.NewLine + "Создать этот набор? Кнопка «Нет» удаляется набор из заказа.", "Состав набора", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
				{
					foreach (SetGtinItem part in parts)
					{
						string compGtin = part.Gtin.PadLeft(14, '0');
						SuzOrderLine? comp = _products.FirstOrDefault(p => p.Gtin == compGtin);
						if (comp == null)
						{
							ProductCardInfo? compCard = componentCards.GetValueOrDefault(compGtin);
							// The code type falls back to UNIT when there is no card or it cannot
							// be resolved.
							string cisType = compCard != null ? SuzCardType.Resolve(compCard, compGtin) ?? "UNIT" : "UNIT";
							comp = new SuzOrderLine(compGtin, compCard?.GoodName ?? "Продукция " + compGtin, compCard?.BrandName ?? "", compCard?.GoodStatus ?? "", 0, cisType);
							// The new component goes after the set and the component lines that
							// already follow it.
							int index = _products.IndexOf(set) + 1;
							while (index < _products.Count && _products[index].IsSetComponent)
								index++;
							_products.Insert(index, comp);
						}
						// An existing line is reused, and its quantity for this set is
						// overwritten.
						comp.SetParts[set.Gtin] = part.Quantity;
					}
				}
			}
			RecalculateSetComponents();
			// Up to three set names whose composition could not be loaded are shown.
			CreateStatusText.Text = unknown.Count == 0 ? (_products.Any(p => p.IsSetComponent) ? "Наборы созданы, состав подтянут из ЧЗ." : "") : "Не удалось получить состав: " + string.Join(", ", unknown.Take(3)) + " — создайте набор вручную (без формулы)";
		}
		catch (Exception ex)
		{
			CreateStatusText.Text = "Ошибка подбора состава наборов: " + ex.Message;
		}
		finally
		{
			// The busy indicator is hidden even after an error.
			CreateBusy.Show(false);
		}
	}
}
