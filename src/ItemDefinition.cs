/*
 * Data record for an item: display strings, cost, effect vector, tint, weight, stock and capacity,
 * and level and limit values with base copies.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class ItemDefinition
{
	public bool IsActive;

	public string Title;

	public string Name;

	public SingleVector3 Effect;

	public Microsoft.Xna.Framework.Color Tint;

	public int Weight;

	/// <summary>
	/// Only the five-argument constructor sets BaseLevel and BaseLimit, to the same values as Level
	/// and Limit; the three-argument one leaves all four at zero.
	/// </summary>
	public byte BaseLevel;

	public byte BaseLimit;

	public byte Level;

	public byte Limit;

	public int Stock;

	public int Capacity;

	public int Cost;

	/// <summary>
	/// Defaults to true for both constructors.
	/// </summary>
	public bool IsVisible = true;

	public ItemDefinition(string name, string title, int cost)
	{
		this.Title = title;
		this.Name = name;
		this.Cost = cost;
	}

	public ItemDefinition(string name, string title, int cost, byte level, byte limit)
	{
		this.Level = level;
		this.Limit = limit;
		this.BaseLevel = level;
		this.BaseLimit = limit;
		this.Title = title;
		this.Name = name;
		this.Cost = cost;
	}
}
