// Stand-in for the e-invoice platform's file server, which the invoice records' DownLoadUrl point
// at: GET /einvoice/pdf/NAME.pdf answers the invoice NAME as a small PDF; any other address is not
// found. It keeps the names it served.
using System.Collections.Generic;

namespace ServiceStandIns
{
    public class InvoicePdfService : IOutsideSystem
    {
        public string Name { get { return "einvoice"; } }

        public List<string> Served { get; } = new List<string>();

        public void Answer(ServiceRequest request)
        {
            string path = request.Path ?? "";
            if (request.HttpMethod != "GET" || !path.StartsWith("/pdf/") || !path.EndsWith(".pdf") || path.Length <= 9)
            {
                request.Status = 404;
                request.ReplyContentType = "text/plain; charset=utf-8";
                request.Reply = "no invoice at " + path;
                return;
            }
            string invoice = path.Substring(5, path.Length - 9);
            lock (Served) Served.Add(invoice);
            request.ReplyContentType = "application/pdf";
            request.Reply = "%PDF-1.4\n% invoice " + invoice + "\n%%EOF\n";
        }
    }
}
