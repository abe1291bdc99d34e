/*
 * Walks one Order through MapperHelper and prints each result. Assign builds an OrderDto from it.
 * Sync then rewrites that DTO from a sparser Order. Map and MapList convert a string, the order, a
 * string array and a lambda over Order into one over OrderDto. Clone and Diff then report the
 * quantity edited on the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Common.NETCore.Helpers;

var order = new Order { Id = "7", Customer = "Ann", Lines = [new Line { Sku = "A1", Qty = "2" }] };

// Id and Qty are strings on Order but ints on the DTO, and the names differ only in case, so this
// call pairs Id with id and turns "7" into 7 and "2" into 2.
var dto = MapperHelper.Assign<OrderDto, Order>(order);
Console.WriteLine($"Assign: id={dto.id} customer={dto.customer} lines={dto.lines!.Count} qty={dto.lines[0].qty}");

// Sync mirrors the source, so Customer and Lines, which are null on the new Order, become null on
// the DTO; the ?? fallbacks print them as "null".
MapperHelper.Sync(dto, new Order { Id = "8" });
Console.WriteLine($"Sync: id={dto.id} customer={dto.customer ?? "null"} lines={dto.lines?.Count.ToString() ?? "null"}");

Console.WriteLine($"Map: {MapperHelper.Map<int>("42")} {MapperHelper.Map<OrderDto>(order)!.customer}");
Console.WriteLine($"MapList: {string.Join(",", MapperHelper.MapList<int>(new[] { "1", "2", "3" }))}");

Expression<Func<Order, bool>> byCustomer = o => o.Customer == "Ann";
var onDto = MapperHelper.Map<Expression<Func<OrderDto, bool>>>(byCustomer)!;
Console.WriteLine($"Map expression: {onDto} -> {onDto.Compile()(new OrderDto { customer = "Ann" })}");

var copy = MapperHelper.Clone(order)!;
// Only the copy's line is edited, so Diff has just that quantity change to report against the
// original.
copy.Lines![0].Qty = "5";
foreach (var d in MapperHelper.Diff(order, copy))
	Console.WriteLine($"Diff: {d.Path} {d.Kind} {d.OldValue} -> {d.NewValue}");

public class Order
{
	public string? Id { get; set; }
	public string? Customer { get; set; }
	public List<Line>? Lines { get; set; }
}

public class Line
{
	public string? Sku { get; set; }
	public string? Qty { get; set; }
}

public class OrderDto
{
	public int id { get; set; }
	public string? customer { get; set; }
	public List<LineDto>? lines { get; set; }
}

public class LineDto
{
	public string? sku { get; set; }
	public int qty { get; set; }
}
