/*
 * Asynchronous text-sending contract, extended by both IDocumentHost and IStatusReporter.
 */
using System.Threading.Tasks;

namespace App.Core;

public interface ILicenceAware
{
  Task SendText(string text);
}
