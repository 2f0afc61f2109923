/*
 * Declares one asynchronous callback that takes a single text value.
 */
using System.Threading.Tasks;

namespace App.Core;

public interface IFolderHost
{
  Task HandleText(string text);
}
