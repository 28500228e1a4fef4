-- Stand-in for Mecanus, the firm's accounting system (not available here): the balances of the two accounts
-- that the initial calculations read per ejercicio (impuestos and retenciones). Loaded into its own database.
create table saldo_cuenta (
    ejercicio int not null,
    cuenta text not null,
    saldo numeric(18,2) not null,
    primary key (ejercicio, cuenta)
);

insert into saldo_cuenta values
    (2024, 'IMPUESTOS', 1500000.00), (2024, 'RETENCIONES', 600000.00),
    (2025, 'IMPUESTOS', 1800000.00), (2025, 'RETENCIONES', 750000.00);
