/*
 * Carries a search value of type T, a position, a count and an optional sort field; sorting is
 * ascending unless set otherwise.
 */
namespace Framework.Core.Data
{
  public class PaginationRequestDTO<T>
  {
    public T    Search { get; set; }
    public int  Pos    { get; set; }
    public int  Count  { get; set; }
    public string? Sort { get; set; }
    public bool SortAscending { get; set; } = true;
  }
}
