/*
 * Base for commands that are picked when their identifier equals the first argument. Process gets
 * the full argument array and the log writer, and returns zero for success.
 */
using System.IO;

namespace InstHelper.Commands
{
    public abstract class CmdBase
    {
        private readonly string _ident;

        protected CmdBase(string ident)
        {
            _ident = ident;
        }

        public string Ident
        {
            get { return _ident; }
        }

        public virtual int Process(string[] args, StreamWriter sw)
        {
            return 0;
        }

        public enum EOptions
        {
            applog = 0
        }
    }
}
