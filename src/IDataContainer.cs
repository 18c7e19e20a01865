/// <summary>
/// An object that DataSerializer writes and reads: Serialize writes its fields, Deserialize reads
/// them back in the same order on an instance made by its parameterless constructor, and
/// AfterDeserialize runs once the whole graph has been read.
/// </summary>
public interface IDataContainer
{
	void Serialize(DataSerializer s);
	void Deserialize(DataSerializer s);
	void AfterDeserialize(DataSerializer s);
}
