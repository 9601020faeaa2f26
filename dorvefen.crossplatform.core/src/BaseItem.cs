/*
 * Abstract base that gives derived classes a shared integer Ordre property.
 */
namespace dorvefen.crossplatform.core
{
    public abstract class BaseItem
    {
        public int Ordre { get; set; }
    }
}
