/*
 * Collects the live titles for a folder name by fetching each provider folder with that name.
 * Folders that fail or come back empty are filled in from the full live list; an empty name takes
 * the whole list. Source joins the origin notes of the fetched lists with " / ".
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using PrilaTra.Core;
using System.Web;
using LibVLCSharp.Shared;
namespace PrilaTra;

internal sealed record LiveSelection(List<ProviderTitle> Rows,string Source)
{
    internal static async Task<LiveSelection> Read(SectionDirectory dir,IReadOnlyList<ProviderFolder> folders,string name,bool refresh,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Every folder whose name matches, ignoring case, is included, and repeated ids collapse
        // into one.
        var ids=folders.Where(f=>f.Name.Equals(name,StringComparison.OrdinalIgnoreCase)).Select(f=>f.Id).ToHashSet(StringComparer.Ordinal);
        var selected=new List<ProviderTitle>();var notes=new List<string>();var unresolved=new HashSet<string>();var emptyFromProvider=new HashSet<string>();
        foreach(var id in ids)
        {
            try
            {
                // Only rows whose category is this folder are kept.
                var rows=(await dir.Titles("live",id,refresh,ct)).Where(r=>r.Category==id).ToList();
                if(rows.Count>0){selected.AddRange(rows);notes.Add(dir.SourceOf("live",id,false));}
                else
                {
                    unresolved.Add(id);
                    // A zero-row response from the provider itself is a real empty folder, not a transport failure.
                    if(dir.SourceOf("live",id,false)=="Provider")emptyFromProvider.Add(id);
                }
            }
            catch(Exception ex)when(!ct.IsCancellationRequested&&!SectionDirectory.HardRefusal(ex)){unresolved.Add(id);}
        }
        if(name==""||unresolved.Count>0)
        {
            IReadOnlyList<ProviderTitle> all;
            // A refresh is requested when the provider reported any folder as empty.
            try{all=await dir.Titles("live",null,refresh||emptyFromProvider.Count>0,ct);}
            // If an explicit folder path has already identified a reliable empty response, a later full-list failure must not discard it; report the successfully identified subset.
            catch(Exception ex)when(!ct.IsCancellationRequested&&!SectionDirectory.HardRefusal(ex)&&name!=""&&unresolved.SetEquals(emptyFromProvider)){notes.Add("Provider · full-list fallback unavailable: "+SectionDirectory.Summary(ex));return new(selected.DistinctBy(r=>(r.Id,r.Category)).ToList(),string.Join(" / ",notes));}
            ct.ThrowIfCancellationRequested();
            // Shows whether the full list itself came from the provider.
            var current=dir.SourceOf("live",null,false)=="Provider";
            if(!current&&emptyFromProvider.Count>0)notes.Add("Provider reported empty");
            notes.Add((name!=""&&unresolved.Count>0?"Full-list fallback · ":"")+dir.SourceOf("live",null,false));
            // A full list that did not come from the provider may not refill a folder the provider
            // reported as empty.
            selected.AddRange(all.Where(r=>name==""||(unresolved.Contains(r.Category)&&(current||!emptyFromProvider.Contains(r.Category)))));
            // Keeps the first row for each (Id, Category) pair.
            return new(selected.DistinctBy(r=>(r.Id,r.Category)).ToList(),string.Join(" / ",notes.Distinct().Where(n=>n!="")));
        }
        // Reached only when every folder resolved, so the full list is never requested.
        return new(selected.DistinctBy(r=>(r.Id,r.Category)).ToList(),string.Join(" / ",notes.Distinct().Where(n=>n!="")));
    }
}
