/*
 * Holds the errors and warnings from a release template check; errors alone decide Valid.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Applications
{
    public sealed class ReleaseTemplateValidationResult
    {
        public ReleaseTemplateValidationResult(IEnumerable<string> errors, IEnumerable<string> warnings)
        {
            // Null sequences become empty lists, and each sequence is copied once into a list.
            this.Errors = (errors ?? new string[0]).ToList();
            this.Warnings = (warnings ?? new string[0]).ToList();
        }

        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Warnings { get; }
        public bool Valid => this.Errors.Count == 0;
        public bool ValidNoWarnings => this.Errors.Count == 0 && this.Warnings.Count == 0;
    }
}
