using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AzureMLPrediction;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests
{
    // The stand-in service on a free loopback port, scoring a*2 + b*0.5
    public sealed class Service : IDisposable
    {
        public readonly string Uri;
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        private readonly Process process;

        public Service()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // service to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AzureMLService.exe");
            // The arguments follow the service's PORT KEY NAME=WEIGHT order.
            process = Process.Start(new ProcessStartInfo("mono", exe + " " + port + " secret a=2 b=0.5") { UseShellExecute = false, RedirectStandardOutput = true });
            // Null data marks the end of the output and is skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // This waits up to 20 s for the "Listening on" line, so no request goes out before the
            // listener is up; a timeout is not checked.
            Lines.TryTake(out _, 20000);
            Uri = "http://127.0.0.1:" + port + "/workspaces/w/services/s/score";
        }

        public void Dispose()
        {
            // The service loops forever, so it has to be killed.
            process.Kill();
        }
    }

    public class PredictTests : IClassFixture<Service>
    {
        private readonly Service service;
        private readonly AzureMLPredict predictor = new AzureMLPredict();
        // Cells holding 0s, which only the template's placeholders after "FeatureVector": make way for
        private readonly Range sheet = new Range(new object[,] { { "10", "0" }, { "3", "4" }, { "5", "6" } });

        public PredictTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void GetJsonNamesTheFeaturesInOrder()
        {
            Assert.Equal("{  \"Id\": \"score00001\",  \"Instance\": {    \"FeatureVector\": {\"a\": \"0\",\"b\": \"0\"},    \"GlobalParameters\": {}  }}", predictor.getJson(service.Uri, "secret"));
        }

        [Fact]
        public void AzurePredictReturnsEachRowAndItsScore()
        {
            // Each row comes back as its features followed by its score: 10*2+0*0.5=20,
            // 3*2+4*0.5=8, 5*2+6*0.5=13.
            Assert.Equal("10, 0, 20, 3, 4, 8, 5, 6, 13", predictor.azurePredict(sheet, service.Uri, "secret", 2));
        }

        [Fact]
        public void AzureFastPredictKeepsTheEarlierSchemaUriAndKey()
        {
            // The call stores the schema, address and key that the argument-less fast call then
            // uses.
            predictor.getJson(service.Uri, "secret");
            Assert.Equal("10, 0, 20, 3, 4, 8, 5, 6, 13", predictor.azureFastPredict(sheet));
            // A schema given as an argument serves an object that has none stored
            Assert.Equal("10, 0, 20", new AzureMLPredict().azureFastPredict(sheet.Rows[1], -1, predictor.getJson(), service.Uri, "secret"));
        }

        [Fact]
        public void AzureFastPredictMultiRowPostsToScoreMultiRowForOneCallOnly()
        {
            // The expected score is 1*2 + 2*0.5 = 3.
            Range row = new Range(new object[,] { { "1", "2" } });
            predictor.getJson(service.Uri, "secret");
            Assert.Equal("1, 2, 3", predictor.azureFastPredictMultiRow(row));
            predictor.azureFastPredict(row);
            string line;
            // Log lines are skipped up to the multirow request; the very next line must then be a
            // plain /score POST.
            while (service.Lines.TryTake(out line, 10000) && !line.EndsWith("/scoremultirow 200"))
            {
            }
            Assert.True(service.Lines.TryTake(out line, 10000));
            Assert.EndsWith("/score 200", line);
            // A call that fails, here for want of a schema, restores the address too
            AzureMLPredict fresh = new AzureMLPredict();
            // A fresh object given an empty schema has none to use.
            Assert.Throws<NullReferenceException>(() => fresh.azureFastPredict(row, -1, "", service.Uri, "secret"));
            Assert.Throws<NullReferenceException>(() => fresh.azureFastPredictMultiRow(row));
            fresh.getJson();
            fresh.azureFastPredict(row);
            // The later of the two lines taken must be the scoring POST, not one to scoremultirow.
            Assert.True(service.Lines.TryTake(out line, 10000) && service.Lines.TryTake(out line, 10000));
            Assert.EndsWith("/score 200", line);
        }

        [Fact]
        public void VAzureFastPredictSendsTheFirstRowOnly()
        {
            predictor.getJson(service.Uri, "secret");
            // Only the first row is scored: 10*2 + 0*0.5 = 20.
            Assert.Equal("10, 0, 20", predictor.vAzureFastPredict(sheet));
        }

        [Fact]
        public void HAzureFastPredictSendsEachColumn()
        {
            predictor.getJson(service.Uri, "secret");
            // Only the first two cells of each column come back as a and b: (10,3) gives 21.5 and
            // (0,4) gives 2, and the third cell never appears.
            Assert.Equal("10, 3, 21.5, 0, 4, 2", predictor.hAzureFastPredict(sheet));
            Assert.Equal("10, 3, 21.5", new AzureMLPredict().hAzureFastPredict(sheet.Columns[1], -1, predictor.getJson(), service.Uri, "secret"));
        }

        [Fact]
        public void ErrorsReturnTheirMessage()
        {
            // A wrong key is refused by the service
            Assert.StartsWith("Failed to connect to prediction REST API endpoint: ", predictor.azurePredict(sheet, service.Uri, "wrong", 2));
            // The fast call, given no address or key, must report the same prediction failure.
            Assert.StartsWith("Failed to connect to prediction REST API endpoint: ", predictor.vAzureFastPredict(sheet));
            // Nothing answers on port 1
            string dead = "http://127.0.0.1:1/workspaces/w/services/s/score";
            // The other prefix, without "prediction", shows that the failure came in fetching the
            // schema, before any scoring.
            Assert.StartsWith("Failed to connect to REST API endpoint: ", new AzureMLPredict().azurePredict(sheet, dead, "secret", 2));
            Assert.StartsWith("Failed to connect to REST API endpoint: ", predictor.getJson(dead));
            // An empty cell is sent as an empty value, which the service refuses
            Range gap = new Range(new object[,] { { "1", null } });
            // The service's parse of the empty value throws, so it answers 400.
            Assert.StartsWith("Failed to connect to prediction REST API endpoint: ", predictor.azurePredict(gap, service.Uri, "secret", 2));
        }
    }
}
