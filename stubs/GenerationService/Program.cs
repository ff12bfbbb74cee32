// Stand-in for the remote TorbeFen generation service (not served here): it lays out the rooms on this machine.
// Start: dotnet run --project stubs/GenerationService -- --urls http://127.0.0.1:5080 [--limit N]
// --limit: generation attempts per e-mail address and month (default 100000).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Clipper2Lib;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace GenerationService
{
    public record Pt(long X, long Y);
    public record Poly(List<Pt> Points);
    public record Shape(Poly Boundary, Pt Entrance);
    public record Prog(int Beds, int Baths, int WC, int Storage, int Kitchen, int WalkInCloset, int FuseBox);
    public record Prefs(Prog Program);
    public record Opts(int TryIndex);
    public record Body(string Operation, string EmailAddress, Shape Geometry, Prefs Preferences, Opts Settings);
    public record Request(Body body);

    public static class Service
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static WebApplication Build(string[] args)
        {
            int limitIndex = Array.IndexOf(args, "--limit");
            int limit = limitIndex >= 0 ? int.Parse(args[limitIndex + 1]) : 100000;
            var attempts = new Dictionary<string, int>();
            var builder = WebApplication.CreateBuilder(args.Where((a, i) => limitIndex < 0 || i < limitIndex || i > limitIndex + 1).ToArray());
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            app.MapPost("/{**path}", async (HttpRequest http) =>
            {
                var body = (await JsonSerializer.DeserializeAsync<Request>(http.Body, Json)).body;
                DateTime now = DateTime.UtcNow;
                string period = now.ToString("yyyy-MM");
                string key = (body.EmailAddress ?? "") + "|" + period;
                var answer = new Dictionary<string, object> { ["ok"] = true };
                bool usageOnly = body.Operation == "GetUsage", allowed;
                int usage;
                lock (attempts)
                {
                    attempts.TryGetValue(key, out usage);
                    allowed = !usageOnly && usage < limit;
                    if (allowed)
                        attempts[key] = ++usage;
                }
                if (allowed)
                    Layout(body, answer);
                else if (!usageOnly)
                {
                    answer["ok"] = false;
                    answer["feedback"] = "Monthly attempt limit reached. " + limit + " attempts per month; the count resets on the first of next month.";
                    answer["errorCode"] = "LIMIT";
                }
                Console.WriteLine((body.Operation ?? "Generate try " + body.Settings?.TryIndex) + " for " + body.EmailAddress + ": ok " + answer["ok"] + ", usage " + usage + "/" + limit);
                answer["usage"] = usage;
                answer["limit"] = limit;
                answer["remaining"] = Math.Max(0, limit - usage);
                answer["period"] = period;
                answer["resetDate"] = new DateTime(now.Year, now.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
                answer["tier"] = "trial";
                return Results.Text(JsonSerializer.Serialize(answer), "application/json");
            });
            return app;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        // Guillotine partition of the bounding box: each cut splits the room list where the target areas are halved,
        // at the position that gives each side its share of the area inside the boundary.
        private static void Layout(Body body, Dictionary<string, object> answer)
        {
            var boundary = new Paths64 { new Path64(body.Geometry.Boundary.Points.Select(p => new Point64(p.X, p.Y))) };
            Prog p = body.Preferences.Program;
            int tryIndex = body.Settings?.TryIndex ?? 0;
            var rooms = new List<(string Function, double Area)>();
            void Add(string function, int count, double area) => rooms.AddRange(Enumerable.Repeat((function, area * 1e6), Math.Max(0, count)));
            Add("Bed", p.Beds, 12);
            Add("Bath", p.Baths, 5);
            Add("WC", p.WC, 1.5);
            Add("Storage", p.Storage, 2);
            Add("Kitchen", p.Kitchen, 8);
            Add("WalkInCloset", p.WalkInCloset, 3);
            Add("FuseBox", p.FuseBox, 0.5);
            double inside = Math.Abs(Clipper.Area(boundary));
            double rest = inside - rooms.Sum(r => r.Area);
            if (rest < 0.15 * inside)
            {
                answer["ok"] = false;
                answer["feedback"] = "The room program does not fit the boundary.";
                answer["errorCode"] = "PROGRAM_TOO_LARGE";
                return;
            }
            int shift = rooms.Count == 0 ? 0 : tryIndex / 2 % rooms.Count;
            rooms = rooms.Skip(shift).Concat(rooms.Take(shift)).Prepend(("Living", rest)).ToList();

            Rect64 box = Clipper.GetBounds(boundary);
            long[] entrance = { body.Geometry.Entrance.X, body.Geometry.Entrance.Y };
            var result = new Dictionary<string, List<Poly>>();
            Paths64 Clip(long[] r) => Clipper.Intersect(boundary, new Paths64 { Clipper.MakePath(new long[] { r[0], r[1], r[2], r[1], r[2], r[3], r[0], r[3] }) }, FillRule.NonZero);
            double InsideArea(long[] r) => Math.Abs(Clipper.Area(Clip(r)));

            void Split(long[] r, List<(string Function, double Area)> group, int depth)
            {
                if (group.Count == 1)
                {
                    foreach (Path64 piece in Clip(r).Select(q => Clipper.TrimCollinear(q)).Where(q => q.Count > 2))
                    {
                        if (!result.ContainsKey(group[0].Function))
                            result[group[0].Function] = new List<Poly>();
                        result[group[0].Function].Add(new Poly(piece.Select(q => new Pt(q.X, q.Y)).ToList()));
                    }
                    return;
                }
                double total = group.Sum(g => g.Area), sum = 0, best = double.MaxValue;
                int k = 1;
                for (int i = 1; i < group.Count; i++)
                {
                    sum += group[i - 1].Area;
                    if (Math.Abs(sum - total / 2) < best)
                    {
                        best = Math.Abs(sum - total / 2);
                        k = i;
                    }
                }
                var low = group.Take(k).ToList();
                var high = group.Skip(k).ToList();
                int axis = (r[2] - r[0] >= r[3] - r[1]) ^ (depth == 0 && tryIndex % 2 == 1) ? 0 : 1;
                bool entranceLow = entrance[axis] * 2 < r[axis] + r[axis + 2];
                if (high.Any(g => g.Function == "Living") == entranceLow)
                    (low, high) = (high, low);
                double target = InsideArea(r) * low.Sum(g => g.Area) / total;
                double a = r[axis], b = r[axis + 2];
                for (int i = 0; i < 40; i++)
                {
                    double c = (a + b) / 2;
                    long[] probe = (long[])r.Clone();
                    probe[axis + 2] = (long)c;
                    if (InsideArea(probe) < target)
                        a = c;
                    else
                        b = c;
                }
                long cut = Math.Clamp((long)Math.Round(a / 10) * 10, r[axis] + 10, r[axis + 2] - 10);
                long[] lowRect = (long[])r.Clone(), highRect = (long[])r.Clone();
                lowRect[axis + 2] = cut;
                highRect[axis] = cut;
                Split(lowRect, low, depth + 1);
                Split(highRect, high, depth + 1);
            }

            Split(new[] { box.left, box.top, box.right, box.bottom }, rooms, 0);
            answer["Rooms"] = result;
            answer["Entrance"] = body.Geometry.Entrance;
        }
    }
}
