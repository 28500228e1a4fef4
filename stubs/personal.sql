-- Stand-in for the firm's personnel system (not available here): the staff directory that the program reads
-- (initials, name, mail, phone, partner flag, leaving date, CUIL, department). Loaded after Sql/schema.sql.
create table personal (
    iniciales text primary key,
    nombre text not null,
    email text,
    telefono text,
    flag_socio boolean not null default false,
    fecha_egreso date,
    cuil bigint,
    departamento text
);

insert into personal values
    ('JPG', 'Juan Pablo Gómez', 'jpg@estudio.example', '101', true, null, 20111111112, 'Dirección'),
    ('MLS', 'María Laura Sosa', 'mls@estudio.example', '102', true, null, 27222222223, 'Impuestos'),
    ('RAB', 'Ricardo Alberto Benítez', 'rab@estudio.example', '103', true, null, 20333333334, 'Auditoría'),
    ('CDF', 'Carolina Díaz Ferreyra', 'cdf@estudio.example', '104', true, null, 27444444445, 'Laboral'),
    ('HTV', 'Héctor Tomás Vidal', 'htv@estudio.example', '105', true, '2024-06-30', 20555555556, 'Auditoría'),
    ('EMR', 'Elena Mabel Ruiz', 'emr@estudio.example', '106', true, '2023-12-31', 27666666667, 'Impuestos'),
    ('AFZ', 'Ana Fernández', 'afz@estudio.example', '201', false, null, 27777777778, 'Finanzas'),
    ('GLP', 'Gustavo López', 'glp@estudio.example', '202', false, null, 20888888889, 'Finanzas'),
    ('RRH', 'Rosa Rodríguez', 'rrh@estudio.example', '301', false, null, 27999999990, 'RRHH'),
    ('PMT', 'Pablo Martínez', 'pmt@estudio.example', '302', false, null, 20101010101, 'RRHH');
