/*
 * Contract for a page that receives an optional argument when shown.
 */
namespace ValtaLin;

public interface IPage
{
    void OnShow(object? arg);
}
