-- Esquema de DistribucionUtilidades (PostgreSQL). Los importes son enteros (bigint); el importe de cada socio
-- en socio_proceso.importe se guarda cifrado (GeneralBLL.Encriptar).

create table usuario_rol (
    id_usuario serial primary key,
    iniciales text not null unique,
    id_rol int not null
);

create table proceso (
    id_proceso serial primary key,
    tipo_proceso int not null,
    ejercicio_desde int,
    id_estado_proceso int not null,
    cierre_impuestos_reales boolean not null default false,
    total_socios bigint not null default 0,
    total_ex_socios bigint not null default 0,
    usuario text,
    fecha timestamp not null default now()
);

-- notas de revisión de cada rechazo: etapa IMPORTES, BONOS_RETIROS, CALCULOS_INICIALES, IMPORTES_ITERACION,
-- GASTOS, RETENCIONES, IMPUESTOS_REALES, AJUSTES
create table nota_revision (
    id_nota_revision serial primary key,
    id_proceso int not null references proceso,
    id_iteracion int,
    etapa text not null,
    nota text,
    usuario text,
    fecha timestamp not null default now()
);

create table socio_proceso (
    id_socio_proceso serial primary key,
    id_proceso int not null references proceso,
    id_persona text not null,
    socio_egreso boolean not null,
    importe text,
    porcentaje numeric(14,10),
    bono bigint not null default 0,
    retiro bigint not null default 0,
    impuestos bigint not null default 0,
    retenciones bigint not null default 0,
    ajuste_ejercicio_anterior bigint not null default 0,
    saldo_inicial bigint not null default 0,
    saldo_inicial_modif bigint,
    importe_ganancias bigint not null default 0,
    importe_saldo_ddjj_ganancias bigint not null default 0,
    importe_bienes_personales bigint not null default 0,
    importe_saldo_ddjj_bienes bigint not null default 0,
    importe_impuesto_cedular bigint not null default 0,
    importe_saldo_ddjj_cedular bigint not null default 0,
    ganancias_c1 bigint not null default 0,
    ganancias_c2 bigint not null default 0,
    ganancias_c3 bigint not null default 0,
    ganancias_c4 bigint not null default 0,
    ganancias_c5 bigint not null default 0,
    bienes_c1 bigint not null default 0,
    bienes_c2 bigint not null default 0,
    bienes_c3 bigint not null default 0,
    bienes_c4 bigint not null default 0,
    bienes_c5 bigint not null default 0,
    ajuste bigint,
    observaciones text,
    unique (id_proceso, id_persona)
);

create table iteracion (
    id_iteracion serial primary key,
    id_proceso int not null references proceso,
    nro_iteracion int not null,
    mes int not null,
    anio int not null,
    id_estado_iteracion int not null,
    importe_bruto bigint,
    tipo_de_cambio numeric(14,4),
    es_distribucion_en_pesos boolean,
    fecha_pago date,
    nro_constancia_pago bigint,
    motivo_omision text,
    usuario text,
    fecha timestamp not null default now()
);

create table iteracion_socio (
    id_importe_pago_socios serial primary key,
    id_iteracion int not null references iteracion,
    id_persona text not null,
    socio_egreso boolean not null,
    porcentaje numeric(14,10) not null default 0,
    importe_pesos bigint not null default 0,
    importe_dolares bigint not null default 0,
    gastos_viajes_pesos bigint not null default 0,
    retenciones_pesos bigint not null default 0,
    retenciones_dolares bigint not null default 0,
    importe_final bigint,
    pagado boolean not null default false,
    fecha_pago date,
    firmado boolean not null default false,
    fecha_firma timestamp,
    unique (id_iteracion, id_persona)
);

create table impuesto_real (
    id_impuesto_real serial primary key,
    id_proceso int not null references proceso,
    mes int not null,
    id_persona text not null,
    ganancias bigint not null default 0,
    saldo_ddjj_ganancias bigint not null default 0,
    bienes_personales bigint not null default 0,
    saldo_ddjj_bienes bigint not null default 0,
    impuesto_cedular bigint not null default 0,
    saldo_impuesto_cedular bigint not null default 0,
    usuario text,
    fecha timestamp not null default now(),
    unique (id_proceso, mes, id_persona)
);

create table tipo_cuenta (id int primary key, descripcion text not null);
insert into tipo_cuenta values (1, 'Caja de ahorro'), (2, 'Cuenta corriente');

create table banco (id int primary key, descripcion text not null);
insert into banco values (1, 'Francés (886)'), (2, 'BAPRO (923)');

-- cuenta de la firma desde la que se paga
create table info_cuenta_tordevik (
    id_info_cuenta_tordevik serial primary key,
    nro_convenio bigint not null,
    cuit bigint not null,
    tipo_cuenta int not null,
    nro_cuenta bigint not null,
    codigo_concepto int not null,
    usuario text,
    fecha timestamp not null default now()
);

create table info_cuenta_socio (
    id_info_cuenta_socio serial primary key,
    id_usuario text not null unique,
    email text,
    cuil bigint,
    id_tipo_cuenta int references tipo_cuenta,
    id_banco int references banco,
    cbu text,
    usuario text,
    fecha timestamp not null default now()
);
