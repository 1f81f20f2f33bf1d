/*
 * Writes an exception and its chain of inner exceptions to a supplied logger at error level.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbevia.ACMServer
{
    public class Helper
    {

        /// <summary>
        /// Logs the top-level exception first, then follows InnerException links from outermost to
        /// innermost, logging each one as an "Inner Exception" entry; dupExceptions records those
        /// already written.
        /// </summary>
        public static void LogUnexpectedException(Exception ex, ILog logger)
        {
            logger.ErrorException("An unexpected error occured.", ex);

            var innerEx = ex.InnerException;
            List<Exception> dupExceptions = new List<Exception>();
            while (innerEx != null)
            {
                if (!dupExceptions.Contains(innerEx))
                {
                    dupExceptions.Add(innerEx);
                    logger.ErrorException("Inner Exception:", innerEx);
                    innerEx = innerEx.InnerException;
                }
            }

        }



    }
}
