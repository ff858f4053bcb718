/*
 * Integration tests for the news runner. Each test queues items in noticias_procesar, mostly with
 * one global channel assignment beside them, runs ActualizarNoticias.Start and checks how the
 * items were filed. Together they check keyword and negative-word matching, editor states, and the
 * program, media-type, channel and country filters. They also check the mails for a wrong global
 * channel count and for errors, the debug trace, and claims under VDO3_ProcessOnlyMyID. The rest
 * check the log row under a non-invariant culture, connection reuse across runs, and accent
 * removal on WIN2.
 */
using System.Globalization;
using Xunit;

namespace ServicioCanalesInteligentes.Tests
{
    public class ActualizarNoticiasTests : Base
    {
        // Queues the item for filing, with one global channel (100) already assigned.
        private static void EnCola(int Id)
        {
            // @p0 is used in both statements, so one argument fills both rows. The global channel
            // row has no tipo_canal, which is why later queries filter on tipo_canal to see only
            // keyword matches.
            Sql("insert into noticias_procesar (id_noticia) values (@p0); insert into noticias_productos (id_producto, id_noticia) values (100, @p0)", Id);
        }

        [Fact]
        public void FilesTheQueuedItems()
        {
            Canal(5, "gobierno,plan;ministro", "escandalo");
            Canal(6, "ministro", null, 1);
            // Channel 7 has no keywords and accepts only program 99, while every item is on
            // program 1, so it must match nothing.
            Canal(7, "");
            Sql("update productos set lista_programas = '99' where id_producto = 7");
            Noticia(1, "El gobierno anuncia un plan");
            Noticia(2, "Renuncia el ministro");
            Noticia(3, "El gobierno y el plan del escandalo");
            for (int i = 1; i <= 3; i++) EnCola(i);

            new ActualizarNoticias().Start();

            Assert.Equal("1 5 I 10,2 5 I 10", Ids("select id_noticia, id_producto, tipo_canal, id_taken from noticias_productos where tipo_canal is not null order by id_noticia"));
            Assert.Equal("2 6 S", Ids("select id_noticia, id_producto, asignada from noticias_editables"));
            // The queue is drained and each item gets a log row, matched or not (item 3 matched
            // nothing). No mail goes out.
            Assert.Equal("", Ids("select id_noticia from noticias_procesar"));
            Assert.Equal("1,2,3", Ids("select id_noticia from log_canales_inteligentes order by id_noticia"));
            Assert.Empty(Smtp.ReceivedEmail);
        }

        [Fact]
        public void FollowsTheEditorStates()
        {
            // Keyword and negative word are the same, which on words alone would exclude every
            // item.
            Canal(5, "plan", "plan", 1);
            for (int i = 1; i <= 3; i++)
            {
                Noticia(i, "El plan " + i);
                EnCola(i);
            }
            Sql("insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (1, 5, 'S', getdate()); insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (2, 5, 'E', getdate()); insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (3, 5, 'D', getdate())");

            ActualizarNoticias Noticias = new ActualizarNoticias();
            Noticias.Start();

            // The editor's state stands over the negative word.
            Assert.Equal("2", Ids("select id_noticia from noticias_productos where tipo_canal = 'I'"));
            // Item 1 ('S') stays pending, item 3 ('D') is discarded and item 2 ('E') is
            // authorised.
            Assert.Equal(1, Noticias.Pendientes_de_Editar);
            Assert.Equal(1, Noticias.Editada_Descartada);
            Assert.Equal(1, Noticias.Agregadas_Editadas_Autorizadas);
        }

        // "T" lets every item through for programs, but not for media types.
        [Fact]
        public void AppliesTheFilters()
        {
            Canal(5, "plan");
            Canal(6, "plan");
            Canal(7, "plan");
            Canal(8, "plan");
            // Channel 7 passes because item 1 carries global channel 100 from EnCola. Channel 8
            // fails because the only medium is in AR.
            Sql("update productos set lista_programas = 'T' where id_producto = 5; update productos set lista_tipos_medio = 'T' where id_producto = 6; update productos set lista_canales = '100,101' where id_producto = 7; update productos set country_code = 'UY' where id_producto = 8");
            Noticia(1, "El plan");
            EnCola(1);

            new ActualizarNoticias().Start();

            Assert.Equal("5,7", Ids("select id_producto from noticias_productos where tipo_canal = 'I' order by id_producto"));
        }

        [Fact]
        public void MailsTheNoticeAndTheErrors()
        {
            // Item 1 is queued with no global channel and item 2 with two (100 and 101), against
            // an expected count of 1.
            Setting("VDO3_CANALES_GLOBALES", "1");
            Noticia(1, "Sin canales globales");
            Noticia(2, "Con dos canales globales");
            Sql("insert into noticias_procesar (id_noticia) values (1)");
            EnCola(2);
            Sql("insert into noticias_productos (id_producto, id_noticia) values (101, 2)");

            new ActualizarNoticias().Start();

            // Two mails to the support address: the notice about item 1 and the error summary of
            // the run.
            Assert.Equal(new[] { "soporte@servicio.example", "soporte@servicio.example" }, Destinos());
            Assert.Contains(Smtp.ReceivedEmail, Mail => Mail.MessageParts[0].BodyData.Contains("La noticia 1 tiene 0 canal/es global/es"));
            Assert.Contains(Smtp.ReceivedEmail, Mail => Mail.MessageParts[0].BodyData.Contains("3 Falla en CalbeMex"));
        }

        // Mended: the trace of the matched channels was cleared before it could be written.
        [Fact]
        public void WritesTheDebugTrace()
        {
            Setting("VDO3_Insert_debug", "true");
            Canal(5, "gobierno,plan");
            Noticia(1, "El gobierno anuncia un plan");
            EnCola(1);

            new ActualizarNoticias().Start();

            // Rows are ordered by Analisis_palabras, so the row listing the matched channels comes
            // first, followed by one row for each keyword of channel 5.
            Assert.Equal(",5  ,5 gobierno 1,5 plan 1", Ids("select Match_canales, Analisis_palabras, Coincidencia from debug_canales_inteligentes order by Analisis_palabras"));
        }

        // Mended: with VDO3_ProcessOnlyMyID the connection was never opened.
        [Fact]
        public void ReadsOnlyItsOwnClaimWhenProcessOnlyMyID()
        {
            Setting("VDO3_ProcessOnlyMyID", "true");
            Canal(5, "plan");
            Noticia(1, "El plan");
            Noticia(2, "Otro plan");
            EnCola(1);
            EnCola(2);
            // Item 1 is given id_taken 10 and item 2 no claim. The run files only item 1 and
            // leaves item 2 queued, still unclaimed, which shows as "2 " since a null prints
            // empty.
            Sql("update noticias_procesar set id_taken = 10 where id_noticia = 1");

            new ActualizarNoticias().Start();

            Assert.Equal("1", Ids("select id_noticia from noticias_productos where tipo_canal = 'I'"));
            Assert.Equal("2 ", Ids("select id_noticia, id_taken from noticias_procesar"));
        }

        // Mended: an empty entry among the negative words excluded every item.
        [Fact]
        public void SkipsEmptyNegativeWords()
        {
            Canal(5, "plan", "escandalo;;crisis");
            Noticia(1, "El plan");
            Noticia(2, "El plan en crisis");
            EnCola(1);
            EnCola(2);

            new ActualizarNoticias().Start();

            // Item 2 stays out, so the negative words after the empty entry are still applied.
            Assert.Equal("1", Ids("select id_noticia from noticias_productos where tipo_canal = 'I'"));
        }

        // Mended: the log row took its dates and seconds in the local culture's format.
        [Fact]
        public void WritesTheLogInAnyCulture()
        {
            Noticia(1, "El plan");
            EnCola(1);
            // CurrentCulture belongs to the test thread; restoring it in finally keeps the
            // Argentine format from leaking into later tests.
            CultureInfo Cultura = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("es-AR");
            try { new ActualizarNoticias().Start(); }
            finally { CultureInfo.CurrentCulture = Cultura; }

            Assert.Equal("1", Ids("select id_noticia from log_canales_inteligentes"));
        }

        // Mended: the connection of each batch was never closed, so the pool ran dry.
        [Fact]
        public void ClosesTheConnectionOfEachBatch()
        {
            // The pool holds two connections and waits one second for a free one. Three runs
            // finish without errors only if each batch gives its connection back. The DSN is
            // restored in finally for the tests that follow.
            string Dsn = new Parameters().DSN;
            Setting("DSN", Dsn + ";Max Pool Size=2;Connect Timeout=1");
            ActualizarNoticias Noticias = new ActualizarNoticias();
            try { for (int i = 0; i < 3; i++) Noticias.Start(); }
            finally { Setting("DSN", Dsn); }

            Assert.Equal(0, Noticias.Errores);
        }

        // Mended: the WIN2 result was overwritten by the last branch.
        [Fact]
        public void SacarAcentosKeepsTheWin2Result()
        {
            Setting("VDO3_Platform", "WIN2");
            // On WIN2 the accented capital comes back as '?', and the rest of the word is
            // untouched.
            Assert.Equal("?rbol", new ActualizarNoticias().SacarAcentos("Árbol"));
        }
    }
}
