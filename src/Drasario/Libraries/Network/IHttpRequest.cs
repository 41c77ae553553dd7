/*
 * Defines a cancellable HTTP request that is sent per verb, through Send with a verb string, or as
 * multipart parts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drasario.Libraries.Network
{
    public interface IHttpRequest
    {
        Task Post();
        Task Get();
        Task Put();
        Task Delete();
        Task Head();
        Task Send(string httpVerb);

        void Cancel();

        Task SendMultipart(List<HttpPart> parts);        
    }
}
