/*
 * Holds one page of items, an empty array by default, along with a total count.
 */
namespace Framework.Core.Data
{
  public class PaginationResultDTO<T>
  {
    public int TotalCount { get; set; }
    public T[] Items { get; set; } = [];
  }
}
