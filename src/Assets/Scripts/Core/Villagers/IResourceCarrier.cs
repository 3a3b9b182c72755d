// Marks what carries resources (villagers).
public interface IResourceCarrier
{
}
