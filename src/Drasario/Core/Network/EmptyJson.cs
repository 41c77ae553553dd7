/*
 * DTO with no content: it serializes to null, so requests using it get a null body.
 */
namespace Drasario.Core.Network
{
  public class EmptyJson : JsonDTO
  {
    public override string ToJsonString()
    {
      return null;
    }

    protected override T ToResponseObject<T>(string json)
    {
      return default(T);
    }
  }
}
