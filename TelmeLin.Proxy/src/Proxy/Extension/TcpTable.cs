/*
 * Presents a sequence of TcpRow values as an enumerable table. The sequence is kept as given and
 * never copied, so each enumeration calls into it again, and a lazy query runs again on every
 * pass.
 */
using System.Collections.Generic;

namespace Proxy.Extension
{
    public class TcpTable : IEnumerable<TcpRow>
    {
        IEnumerable<TcpRow> tcpRows;

        public TcpTable(IEnumerable<TcpRow> tcpRows)
        {
            this.tcpRows = tcpRows;
        }

        public IEnumerable<TcpRow> Rows
        {
            get { return tcpRows; }
        }

        public IEnumerator<TcpRow> GetEnumerator()
        {
            return tcpRows.GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return tcpRows.GetEnumerator();
        }
    }
}
