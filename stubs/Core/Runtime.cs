// Stand-in for the platform core's runtime (RenvoVio.TorveLio.Core, the maker's own library, not
// here): the security provider the host sets, the form metadata, the settings the host hands in and
// timed jobs. Everything lives in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RenvoVio.TorveLio.Core.Metadata;
using RenvoVio.TorveLio.Core.Security;

namespace RenvoVio.TorveLio.Core
{
    /// <summary>
    /// A job that StartJob runs again and again.
    /// </summary>
    public interface IJob
    {
        Task ExecuteAsync();
    }

    public static class TorveLioRuntime
    {
        private static readonly Dictionary<string, CancellationTokenSource> Jobs = new Dictionary<string, CancellationTokenSource>();

        public static ISecurityProvider Security { get; set; }

        public static MetadataStore Metadata { get; } = new MetadataStore();

        /// <summary>
        /// The host's settings; GetSettingValue answers null until the host hands them in.
        /// </summary>
        public static IConfiguration Settings { get; set; }

        public static string GetSettingValue(string name) => Settings?[name];

        /// <summary>
        /// Runs a new jobType every interval seconds, the first time one interval after the start,
        /// until DeleteJob stops it. A run that fails is reported on the error output and the job
        /// goes on.
        /// </summary>
        public static Task StartJob(string name, int interval, Type jobType)
        {
            var cancel = new CancellationTokenSource();
            lock (Jobs)
            {
                Jobs.Add(name, cancel);
            }

            _ = Task.Run(async () =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(interval), cancel.Token).ContinueWith(_ => { });
                    if (cancel.IsCancellationRequested)
                        return;
                    try
                    {
                        await ((IJob)Activator.CreateInstance(jobType)).ExecuteAsync();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"Job {name} failed: {e.Message}");
                    }
                }
            });
            return Task.CompletedTask;
        }

        public static Task DeleteJob(string name)
        {
            lock (Jobs)
            {
                if (Jobs.Remove(name, out var cancel))
                    cancel.Cancel();
            }
            return Task.CompletedTask;
        }
    }
}

namespace RenvoVio.TorveLio.Core.Metadata
{
    public class Form
    {
        public string Name { get; set; }
        public string SecurityGroup { get; set; }
        public bool IsAnonymous { get; set; }
    }

    /// <summary>
    /// The forms the host declares.
    /// </summary>
    public class MetadataStore
    {
        public List<Form> Forms { get; } = new List<Form>();

        public Form GetForm(string name) => Forms.FirstOrDefault(f => f.Name == name);
    }
}
