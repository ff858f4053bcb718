-- Tables, procedures and functions that ServicioCanalesInteligentes uses. T-SQL: run it on SQL
-- Server, or hand it to the stand-in of stubs/SqlServer. Batches are separated by GO lines.

CREATE TABLE productos (
    id_producto int NOT NULL PRIMARY KEY,
    nombre_producto varchar(200) NULL,
    tipo_producto char(1) NULL,
    visible int NOT NULL DEFAULT 1,
    procesar char(1) NULL,
    procesar_manual int NOT NULL DEFAULT 0,
    editable int NOT NULL DEFAULT 0,
    solo_entrevistado int NOT NULL DEFAULT 0,
    ignore_case int NOT NULL DEFAULT 0,
    palabras_clave text NULL,
    palabras_negativas text NULL,
    maximo_noticias smallint NOT NULL DEFAULT 100,
    maximo_dias smallint NOT NULL DEFAULT 30,
    filtro_temas varchar(4000) NULL,
    lista_programas varchar(4000) NULL,
    lista_medios varchar(4000) NULL,
    lista_tipos_medio varchar(200) NULL,
    lista_canales varchar(4000) NULL,
    country_code varchar(10) NULL,
    last_modified datetime NULL DEFAULT getdate()
)
GO

CREATE TABLE medios (
    id_medio int NOT NULL PRIMARY KEY,
    nombre_medio varchar(200) NULL,
    tipo_medio char(1) NULL,
    country_code varchar(10) NULL
)
GO

CREATE TABLE programas (
    id_programa int NOT NULL PRIMARY KEY,
    nombre_programa varchar(200) NULL,
    id_medio int NOT NULL
)
GO

CREATE TABLE noticias (
    id_noticia int NOT NULL PRIMARY KEY,
    fecha_hora datetime NOT NULL,
    last_change datetime NOT NULL,
    estado char(1) NULL,
    tipo_noticia char(1) NULL,
    visible_web int NOT NULL DEFAULT 1,
    id_tema int NULL,
    id_programa int NULL,
    titulo varchar(1000) NULL,
    texto_anticipo text NULL,
    texto_cartelera text NULL,
    nombre_entrevistado varchar(200) NULL,
    apellido_entrevistado varchar(200) NULL,
    entrevistado varchar(400) NULL,
    menciones text NULL,
    cargo varchar(400) NULL,
    copete text NULL,
    precopete text NULL,
    lugar varchar(400) NULL,
    imagen varchar(400) NULL
)
GO

-- tipo_canal: NULL for a global channel, 'I' for an intelligent one.
CREATE TABLE noticias_productos (
    id_producto int NOT NULL,
    id_noticia int NOT NULL,
    diferir char(1) NULL,
    tipo_canal char(1) NULL,
    id_taken int NULL,
    fecha_hora datetime NOT NULL DEFAULT getdate()
)
GO

-- asignada: 'S' waiting for the editor, 'E' edited and authorised, 'D' edited and discarded.
CREATE TABLE noticias_editables (
    id_noticia int NOT NULL,
    id_producto int NOT NULL,
    asignada char(1) NOT NULL,
    fecha_hora datetime NOT NULL,
    PRIMARY KEY (id_noticia, id_producto)
)
GO

-- The queue of items to file; id_taken names the instance that claimed the row.
CREATE TABLE noticias_procesar (
    id_noticia int NOT NULL,
    id_taken int NULL,
    fecha_hora datetime NOT NULL DEFAULT getdate()
)
GO

CREATE TABLE log_canales_inteligentes (
    id_noticia int NOT NULL,
    id_taken int NOT NULL,
    fecha_inicio datetime NULL,
    last_change datetime NULL,
    canales_G_antes int NULL,
    canales_I_antes int NULL,
    Agregadas_Sin_Editar int NULL,
    Agregadas_Editar int NULL,
    Agregadas_Editadas_Autorizadas int NULL,
    Editada_Descartada int NULL,
    Pendientes_de_Editar int NULL,
    tiempo_procesamiento float NULL,
    tiempo_desde_carga float NULL,
    cant_Globales int NULL,
    cant_Ores int NULL,
    error int NULL
)
GO

CREATE TABLE debug_canales_inteligentes (
    id_noticia int NOT NULL,
    id_taken int NULL,
    texto_noticia text NULL,
    Match_canales varchar(4000) NULL,
    Analisis_palabras text NULL,
    Coincidencia char(1) NULL
)
GO

-- Each claims up to 10 unclaimed queue rows for @idServer: oldest first, newest first, and
-- (for the priority setting) oldest first.
CREATE PROCEDURE Canales_Inteligentes_Cluster_ASC @idServer int AS
update noticias_procesar set id_taken = @idServer where id_taken is null and id_noticia in (select top 10 id_noticia from noticias_procesar where id_taken is null order by fecha_hora asc)
GO

CREATE PROCEDURE Canales_Inteligentes_Cluster_DESC @idServer int AS
update noticias_procesar set id_taken = @idServer where id_taken is null and id_noticia in (select top 10 id_noticia from noticias_procesar where id_taken is null order by fecha_hora desc)
GO

CREATE PROCEDURE Canales_Inteligentes_Prioridad_4 @idServer int AS
update noticias_procesar set id_taken = @idServer where id_taken is null and id_noticia in (select top 10 id_noticia from noticias_procesar where id_taken is null order by fecha_hora asc)
GO

-- The items claimed by @idServer, with every field that ActualizarNoticias reads.
CREATE PROCEDURE Canales_Inteligentes_GetNoticias @idServer int AS
select n.id_noticia, n.fecha_hora, n.last_change, n.estado, n.id_tema, n.id_programa, p.id_medio, m.tipo_medio, m.country_code,
    n.titulo, n.texto_anticipo, n.texto_cartelera, n.nombre_entrevistado, n.apellido_entrevistado, n.entrevistado,
    n.menciones, n.cargo, n.copete, n.precopete, n.lugar, n.imagen
from noticias_procesar np
inner join noticias n on np.id_noticia = n.id_noticia
left join programas p on n.id_programa = p.id_programa
left join medios m on p.id_medio = m.id_medio
where np.id_taken = @idServer
order by np.fecha_hora
GO

-- The one mask the service passes, 'YYYY-MM-DD 24HH:MI:SS', is ODBC canonical style 120.
CREATE FUNCTION dbo.format_date (@date datetime, @mask varchar(40))
RETURNS varchar(19)
AS
BEGIN
    RETURN CONVERT(varchar(19), @date, 120)
END
GO
