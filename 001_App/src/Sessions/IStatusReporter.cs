/*
 * Extends ILicenceAware with an asynchronous handler that takes an unsigned 64-bit id.
 */
using System.Threading.Tasks;
using App.Core;

namespace Sessions;

public interface IStatusReporter : ILicenceAware
{
  Task HandleId(ulong id);
}
