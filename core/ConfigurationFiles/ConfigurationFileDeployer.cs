/*
 * Produces the deployed text of one configuration file version and writes it to a caller's writer.
 * WriteAsync reads the version named by the options, merges it into its template's latest version
 * when it has one, then evaluates variables, stopping with a logged error and false at the first
 * failure; nothing is written unless every step succeeds. Messages go out through the
 * MessageLogged event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    /// <summary>
    /// Writes the text of a configuration file instance's version as it is deployed: an instance built
    /// from a template is the template's text with the instance's key/value pairs put in for the
    /// template's &lt;%key%&gt; markers; then the $variables of the text are replaced by their values.
    /// </summary>
    public sealed class ConfigurationFileDeployer : ILogger
    {
        private readonly ConfigurationFileDeploymentOptions options;

        public ConfigurationFileDeployer(ConfigurationFileDeploymentOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Raises MessageLogged with the level and text; with no subscriber the message is dropped.
        /// </summary>
        public void Log(MessageLevel logLevel, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));

        /// <summary>Writes the file's text with the variables of <paramref name="variableScope"/>.</summary>
        public Task<bool> WriteAsync(IBuildMasterContext context, Extensibility.SimpleBuildMasterContext variableScope, TextWriter writer) =>
            this.WriteAsync(context, new Variables.BuildMasterVariableEvaluationContext(variableScope, null), writer);

        /// <summary>Writes the file's text; false (with the reasons logged) when it can't be made.</summary>
        public async Task<bool> WriteAsync(IBuildMasterContext context, IVariableEvaluationContext variables, TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            var version = DB.ConfigurationFiles_GetConfigurationFileVersion(this.options.ConfigurationFileId, this.options.InstanceName, this.options.VersionNumber).FirstOrDefault();
            if (version == null)
            {
                this.LogError($"Version {this.options.VersionNumber?.ToString() ?? "(latest)"} of instance {this.options.InstanceName} of configuration file {this.options.ConfigurationFileId} was not found.");
                return false;
            }

            // For an instance built from a template, this text is not the file itself but its
            // key=value lines.
            var text = Decode(version.File_Bytes);

            if (!string.IsNullOrEmpty(version.Template_Instance_Name))
            {
                // The template instance's latest version is read, whatever version of this
                // instance is being written.
                var template = DB.ConfigurationFiles_GetConfigurationFileVersion(this.options.ConfigurationFileId, version.Template_Instance_Name, null).FirstOrDefault();
                if (template == null)
                {
                    this.LogError($"Template instance {version.Template_Instance_Name} has no version.");
                    return false;
                }

                // A template with no transform type is treated as key/value pairs.
                if (template.TransformType_Code == ConfigurationFileTransformTypeCodes.KeyValuePairs || template.TransformType_Code == null)
                    text = ApplyKeyValuePairs(Decode(template.File_Bytes), text);
                else
                {
                    this.LogError($"Unknown template transform type {template.TransformType_Code}.");
                    return false;
                }
            }

            // With no variable context the text is written without evaluating $variables.
            if (variables != null)
            {
                try
                {
                    // Variables are evaluated after the template merge, so values from key=value
                    // lines may themselves contain variables; only ExecutionFailureException
                    // becomes a logged false, other exceptions propagate to the caller.
                    text = (await ProcessedString.Parse(text).EvaluateValueAsync(variables).ConfigureAwait(false)).AsString();
                }
                catch (ExecutionFailureException ex)
                {
                    this.LogError(ex.Message);
                    return false;
                }
            }

            await writer.WriteAsync(text).ConfigureAwait(false);
            return true;
        }

        /// <summary>The template with each &lt;%key%&gt; replaced by the value of a "key=value" line of <paramref name="pairs"/>.</summary>
        private string ApplyKeyValuePairs(string template, string pairs)
        {
            // Keys match markers in any case; a key repeated on a later line overwrites the
            // earlier value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new StringReader(pairs ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int equals = line.IndexOf('=');
                    // Each line is split at its first '=', with the key trimmed and the value kept
                    // as is; lines without '=' or starting with it are skipped, so "a=b=c" gives
                    // key a with value "b=c".
                    if (equals > 0)
                        values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1);
                }
            }

            var result = new StringBuilder();
            int index = 0;
            // Copies text up to each "<%", then the value for the marker's trimmed key, then
            // resumes after "%>". Example: template "host=<% Server %>;" with pairs "server=web1"
            // gives "host=web1;".
            while (index < template.Length)
            {
                int start = template.IndexOf("<%", index, StringComparison.Ordinal);
                int end = start < 0 ? -1 : template.IndexOf("%>", start + 2, StringComparison.Ordinal);
                // No further "<%", or one never closed by "%>": the rest is copied literally, that
                // marker included.
                if (end < 0)
                {
                    result.Append(template, index, template.Length - index);
                    break;
                }

                result.Append(template, index, start - index);
                var key = template.Substring(start + 2, end - start - 2).Trim();
                // An unknown key contributes nothing to the output, only a warning.
                if (values.TryGetValue(key, out var value))
                    result.Append(value);
                else
                    this.LogWarning($"No value for template key {key}; it is left empty.");
                index = end + 2;
            }

            return result.ToString();
        }

        /// <summary>
        /// A null byte array decodes as empty text.
        /// </summary>
        private static string Decode(byte[] bytes) => bytes == null ? string.Empty : new UTF8Encoding(false).GetString(bytes);
    }
}
