/*
 * Declares one asynchronous handler that takes a SearchHit as its request.
 */
using System.Threading.Tasks;

namespace App.Core;

public interface ISearchable
{
  Task HandleRequest(SearchHit request);
}
