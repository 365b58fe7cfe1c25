/*
 * Settings for the sync service, with a validation check that always passes when the service is
 * disabled and otherwise requires a timer.
 */
using System;
using System.Collections.Generic;

using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    [ConfigSection("ElasticAdapter.SyncService")]
    public class SyncServiceConfig : ISyncServiceConfig, IsValidable
    {
        public bool Enabled { get; set; } = true;

        public TimerOptions Timer { get; set; }

        public bool IsValid(out Exception ex)
        {
            ex = null;
            // A disabled service needs no timer, so validation stops here and ex stays null.
            if(!this.Enabled)
            {
                return true;
            }

            List<Exception> errors = new List<Exception>();
            if (Timer == null)
            {
                errors.Add(new ArgumentException($"{nameof(Timer)} is null"));
            }

            // Collapses the error list: none gives null, one is returned as is, several are
            // wrapped in an AggregateException.
            ex = errors.Count switch
            {
                0 => null,
                1 => errors[0],
                _ => new AggregateException(errors)
            };

            return ex == null;
        }
    }
}
