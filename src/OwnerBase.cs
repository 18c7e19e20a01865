/*
 * Serializable base for owners: subclasses must give a name and may override the empty serializer
 * hooks.
 */
using System;

[Serializable]
public abstract class OwnerBase : IDataContainer
{
	public abstract string GetName();

	public virtual void Serialize(DataSerializer s)
	{
	}

	public virtual void Deserialize(DataSerializer s)
	{
	}

	public virtual void AfterDeserialize(DataSerializer s)
	{
	}
}
