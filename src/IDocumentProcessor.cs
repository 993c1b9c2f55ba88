/*
 * Single Render entry point used to print or convert one job.
 */
namespace NormeVio.WebPrint.Handler
{
    public interface IDocumentProcessor
    {
        void Render();
    }
}
