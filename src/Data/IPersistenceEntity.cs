namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    /// <summary>
    /// Marks a class that is stored by a repository.
    /// </summary>
    public interface IPersistenceEntity
    {
    }
}
