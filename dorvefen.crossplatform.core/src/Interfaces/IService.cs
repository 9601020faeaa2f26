namespace dorvefen.crossplatform.core.Interfaces
{
    /// <summary>
    /// Marks the services and helpers that App registers by type (CreatableTypes().Inherits).
    /// </summary>
    public interface IService
    {
    }
}
