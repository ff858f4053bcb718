/*
 * Integration tests that seed channels and news items through the shared helpers, run the channel
 * rebuild once or more, and then read the assignment tables back to see which items were filed
 * under which channel. Each test calls ActualizarCanal.Start against the real database. It checks
 * the rows left in noticias_productos, noticias_editables and productos, and the counters the
 * instance exposes after the run. The cases cover plain and editable channels, keyword lists
 * longer than one search block, the maximo_noticias cap, editor states, skipped short or empty
 * entries, and the alert mail when a search fails.
 */
using Xunit;

namespace ServicioCanalesInteligentes.Tests
{
    public class ActualizarCanalTests : Base
    {
        // The shipped setting SOLTALIO_PROCESA_CANALES is "true": only the uppercased field
        // matches "TRUE".
        [Fact]
        public void RebuildsPendingChannels()
        {
            // Commas join words that must all appear and semicolons separate alternatives. Item 1
            // has gobierno and plan, and item 2 has ministro. Item 3 is excluded by escandalo and
            // item 4 has plan alone, so only items 1 and 2 should land in channel 5.
            Canal(5, "gobierno,plan;ministro", "escandalo");
            // Channel 6 is editable (fourth argument 1), so its match on item 2 goes to
            // noticias_editables as 'S' and never to noticias_productos.
            Canal(6, "ministro", null, 1);
            Noticia(1, "El gobierno anuncia un plan");
            Noticia(2, "Renuncia el ministro");
            Noticia(3, "El gobierno y el plan del escandalo");
            Noticia(4, "Un plan sin nadie");

            // A random tenth of the pending channels per run: one of the two each time.
            new ActualizarCanal().Start();
            new ActualizarCanal().Start();

            Assert.Equal("1 I 10,2 I 10", Ids("select id_noticia, tipo_canal, id_taken from noticias_productos where id_producto = 5 order by id_noticia"));
            Assert.Equal("2 S", Ids("select id_noticia, asignada from noticias_editables where id_producto = 6"));
            Assert.Equal("", Ids("select id_noticia from noticias_productos where id_producto = 6"));
            // Once rebuilt, each channel ends with procesar 'P' and procesar_manual 0.
            Assert.Equal("P 0,P 0", Ids("select procesar, procesar_manual from productos"));
        }

        [Fact]
        public void SearchesEveryBlockOfTwentyFiveGroups()
        {
            string Palabras = "";
            // Sixty one-word groups: palabra1, palabra30 and palabra60 fall in the first, second
            // and third block of twenty-five, and palabra61 matches no group.
            for (int i = 1; i <= 60; i++) Palabras += "palabra" + i + ";";
            Canal(5, Palabras);
            Noticia(1, "palabra1");
            Noticia(2, "palabra30");
            Noticia(3, "palabra60");
            Noticia(4, "palabra61");

            new ActualizarCanal().Start();

            Assert.Equal("1,2,3", Ids("select id_noticia from noticias_productos where id_producto = 5 order by id_noticia"));
        }

        [Fact]
        public void CapsMaximoNoticiasInModeOneOnly()
        {
            Canal(5, "plan");
            // Channel 5 uses the helper's default mode 1, where the cap of two applies.
            Sql("update productos set maximo_noticias = 2");
            for (int i = 1; i <= 3; i++) Noticia(i, "El plan " + i);

            new ActualizarCanal().Start();
            // Of three matching items only two are kept, and the test expects the two highest ids.
            Assert.Equal("2,3", Ids("select id_noticia from noticias_productos order by id_noticia"));

            // Clearing procesar and setting mode 2 makes the channel pending again, and without
            // the cap all three items are filed.
            Sql("update productos set procesar = null, procesar_manual = 2");
            new ActualizarCanal().Start();
            Assert.Equal("1,2,3", Ids("select id_noticia from noticias_productos order by id_noticia"));
        }

        // 'S' rows are cleared before the search, so a pending item is queued again.
        [Fact]
        public void FollowsTheEditorStates()
        {
            Canal(5, "plan", null, 1);
            for (int i = 1; i <= 4; i++) Noticia(i, "El plan " + i);
            Sql("insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (1, 5, 'S', getdate()); insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (2, 5, 'E', getdate()); insert into noticias_editables (id_noticia, id_producto, asignada, fecha_hora) values (3, 5, 'D', getdate())");

            ActualizarCanal Canal5 = new ActualizarCanal();
            Canal5.Start();

            // Only the 'E' item is filed and the 'D' item stays discarded. New item 4 is queued as
            // 'S' beside re-queued item 1.
            Assert.Equal("2", Ids("select id_noticia from noticias_productos"));
            Assert.Equal("1 S,2 E,3 D,4 S", Ids("select id_noticia, asignada from noticias_editables order by id_noticia"));
            // Counters after the run: one authorised (item 2), one discarded (item 3) and two sent
            // to editing (items 1 and 4).
            Assert.Equal(1, Canal5.Agregadas_Editadas_Autorizadas);
            Assert.Equal(1, Canal5.Editada_Descartada);
            Assert.Equal(2, Canal5.Agregadas_Editar);
        }

        // Mended: a block whose first entry was skipped began with OR, and an empty negative
        // entry became an empty phrase; both searches failed.
        [Fact]
        public void SkipsShortAndEmptyEntries()
        {
            // With 'x' and the empty negative entry dropped, plan alone selects items, and crisis
            // still keeps item 2 out.
            Canal(5, "x;plan", "escandalo;;crisis");
            Noticia(1, "El plan");
            Noticia(2, "El plan en crisis");

            new ActualizarCanal().Start();

            Assert.Equal("1", Ids("select id_noticia from noticias_productos"));
        }

        [Fact]
        public void MailsTheAlertsForASearchTooComplex()
        {
            string Palabras = "";
            // Sixty-five comma-joined words form one group whose search fails; the run counts one
            // error and still leaves procesar as 'P'.
            for (int i = 1; i <= 65; i++) Palabras += "palabra" + i + ",";
            Canal(5, Palabras);

            ActualizarCanal Canal5 = new ActualizarCanal();
            Canal5.Start();

            Assert.Equal(1, Canal5.Errores);
            Assert.Equal("P", Ids("select procesar from productos"));
            // Destinos lists the first recipient of each mail, so five addresses means five mails,
            // two of them to the same support address.
            Assert.Equal(new[] { "auditorias@cliente.example", "redaccion@cliente.example", "soporte@pager.example", "soporte@servicio.example", "soporte@servicio.example" }, Destinos());
            Assert.Contains(Smtp.ReceivedEmail, Mail => Mail.MessageParts[0].BodyData.Contains("1 Falla en Obnovia Canales"));
        }
    }
}
