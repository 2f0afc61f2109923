/*
 * Adds an asynchronous notification and a bool-returning confirmation that is given an owner
 * Window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using App.Core;

namespace Prompts;

public interface IDocumentHost : ILicenceAware
{
  Task Notify(string message);

  Task<bool> ConfirmAsync(string message, Window owner);
}
