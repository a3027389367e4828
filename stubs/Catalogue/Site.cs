// Stand-in for the online ringtone catalogue site: searches catalogue.txt (a tone a line: id, song,
// artist, file; tab-separated) and serves the files in tones/, in the pages' forms that the app reads.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Catalogue
{
    public static class Site
    {
        static string[][] Tones
        {
            get { return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "catalogue.txt")).Select(line => line.Split('\t')).ToArray(); }
        }

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.Create(args);

            // A line per tone whose song or artist holds the text, ignoring case.
            app.MapGet("/search", (string q) => Results.Content(string.Concat(Tones
                .Where(t => t[1].Contains(q ?? "", StringComparison.OrdinalIgnoreCase) || t[2].Contains(q ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(t => "<a href=\"/my?add&ring=" + t[0] + "\">" + WebUtility.HtmlEncode(t[1]) + "</a> <span class=\"artist\">" + WebUtility.HtmlEncode(t[2]) + "</span>\n")), "text/html"));

            // The tone's page, naming its preview file on the host the request named.
            app.MapGet("/my", (string ring, HttpRequest request) =>
            {
                string[] tone = Tones.FirstOrDefault(t => t[0] == ring);
                return tone == null ? Results.NotFound() : Results.Content("<script>\nvar preview_url = 'http://" + request.Host
                    + "/tones/" + tone[0] + "/preview/mp3/" + tone[3] + "?type=mp3';\n</script>\n", "text/html");
            });

            app.MapGet("/tones/{id}/preview/mp3/{file}", (string id, string file) =>
                Tones.Any(t => t[0] == id && t[3] == file)
                    ? Results.File(Path.Combine(AppContext.BaseDirectory, "tones", file), "audio/mpeg")
                    : Results.NotFound());
            return app;
        }
    }
}
