-- A minimal set of the catalogs a new database lacks (the tree holds no SAT or bank catalog data): banks,
-- currencies, a template chart of accounts (InquilinoId empty: the server copies it into each company at start),
-- product/service and unit keys, tax rates, payment forms and methods, and the Seldeza storefront's company
-- (SeldezaCatalog.TenantId). For a local trial on the SQL Server stand-in's
-- PostgreSQL database: psql -h 127.0.0.1 -U postgres -d brimezo -f scripts/catalogos-minimos.sql
insert into bancos (bancosid, nombre, num_banco, razon_social, clave_fiscal) values
 ('b0000000-0000-4000-8000-000000000072','BANORTE',72,'Banco Mercantil del Norte','BMN930209927'),
 ('b0000000-0000-4000-8000-000000000036','INBURSA',36,'Banco Inbursa','BII931004P61'),
 ('b0000000-0000-4000-8000-000000000014','SANTANDER',14,'Banco Santander Mexico','BSM970519DU8') on conflict do nothing;
insert into moneda (monedaid, nombremoneda, descripcion, decimales) values
 ('a0000000-0000-4000-8000-000000000001','MXN','Peso Mexicano',2),('a0000000-0000-4000-8000-000000000002','USD','Dolar americano',2) on conflict do nothing;
-- template chart: level 1 titles, level 2 accounts
insert into cuentascontables (cuentascontablesid, inquilinoid, nivel, numero, nombre, es_requerido, subid, niveldecuenta, tipodecuenta, naturaleza, clasificacion) values
 ('c0000000-0000-4000-8000-000000000100','00000000-0000-0000-0000-000000000000',1,100,'Activo',true,'00000000-0000-0000-0000-000000000000',0,0,1,1),
 ('c0000000-0000-4000-8000-000000000101','00000000-0000-0000-0000-000000000000',2,101,'Caja',true,'c0000000-0000-4000-8000-000000000100',1,0,1,1),
 ('c0000000-0000-4000-8000-000000000102','00000000-0000-0000-0000-000000000000',2,102,'Bancos',true,'c0000000-0000-4000-8000-000000000100',1,0,1,1),
 ('c0000000-0000-4000-8000-000000000105','00000000-0000-0000-0000-000000000000',2,105,'Clientes',true,'c0000000-0000-4000-8000-000000000100',1,0,1,1),
 ('c0000000-0000-4000-8000-000000000118','00000000-0000-0000-0000-000000000000',2,118,'IVA acreditable',true,'c0000000-0000-4000-8000-000000000100',1,0,1,1),
 ('c0000000-0000-4000-8000-000000000200','00000000-0000-0000-0000-000000000000',1,200,'Pasivo',true,'00000000-0000-0000-0000-000000000000',0,0,2,2),
 ('c0000000-0000-4000-8000-000000000201','00000000-0000-0000-0000-000000000000',2,201,'Proveedores',true,'c0000000-0000-4000-8000-000000000200',1,0,2,2),
 ('c0000000-0000-4000-8000-000000000206','00000000-0000-0000-0000-000000000000',2,206,'Anticipos de clientes',true,'c0000000-0000-4000-8000-000000000200',1,0,2,2),
 ('c0000000-0000-4000-8000-000000000208','00000000-0000-0000-0000-000000000000',2,208,'IVA trasladado cobrado',true,'c0000000-0000-4000-8000-000000000200',1,0,2,2),
 ('c0000000-0000-4000-8000-000000000209','00000000-0000-0000-0000-000000000000',2,209,'IVA trasladado no cobrado',true,'c0000000-0000-4000-8000-000000000200',1,0,2,2),
 ('c0000000-0000-4000-8000-000000000400','00000000-0000-0000-0000-000000000000',1,400,'Ingresos',true,'00000000-0000-0000-0000-000000000000',0,1,2,3),
 ('c0000000-0000-4000-8000-000000000401','00000000-0000-0000-0000-000000000000',2,401,'Ventas',true,'c0000000-0000-4000-8000-000000000400',1,1,2,3),
 ('c0000000-0000-4000-8000-000000000600','00000000-0000-0000-0000-000000000000',1,600,'Gastos',true,'00000000-0000-0000-0000-000000000000',0,1,1,4),
 ('c0000000-0000-4000-8000-000000000601','00000000-0000-0000-0000-000000000000',2,601,'Gastos generales',true,'c0000000-0000-4000-8000-000000000600',1,1,1,4),
 ('c0000000-0000-4000-8000-000000000701','00000000-0000-0000-0000-000000000000',2,701,'Pedidos por surtir deudora',true,'c0000000-0000-4000-8000-000000000600',1,1,3,5),
 ('c0000000-0000-4000-8000-000000000702','00000000-0000-0000-0000-000000000000',2,702,'Pedidos por surtir acreedora',true,'c0000000-0000-4000-8000-000000000600',1,1,3,5)
 on conflict do nothing;
insert into claveprodserv (claveprodservid, claveprodserv, descripcion) values
 ('d0000000-0000-4000-8000-000000000001','01010101','No existe en el catálogo') on conflict do nothing;
insert into claveunidad (claveunidadid, claveunidad, nombre) values
 ('d0000000-0000-4000-8000-000000000011','H87','Pieza'),('d0000000-0000-4000-8000-000000000012','E48','Unidad de servicio'),
 ('d0000000-0000-4000-8000-000000000013','ACT','Actividad') on conflict do nothing;
insert into tasaocuota (tasaocuotaid, claveimpuesto, descripcion, rangoofijo, factor, valorminimo, valormaximo) values
 ('d0000000-0000-4000-8000-000000000021','001','ISR','Rango','Tasa',0,0.35),
 ('d0000000-0000-4000-8000-000000000022','002','IVA','Fijo','Tasa',0,0.16),
 ('d0000000-0000-4000-8000-000000000023','003','IEPS','Fijo','Tasa',0,0.53) on conflict do nothing;
insert into formasdepago (formadepagoid, claveformapago, descripcion) values
 ('d0000000-0000-4000-8000-000000000031','01','Efectivo'),('d0000000-0000-4000-8000-000000000032','02','Cheque nominativo'),
 ('d0000000-0000-4000-8000-000000000033','03','Transferencia electrónica de fondos'),('d0000000-0000-4000-8000-000000000034','04','Tarjeta de crédito'),
 ('d0000000-0000-4000-8000-000000000035','28','Tarjeta de débito'),('d0000000-0000-4000-8000-000000000036','99','Por definir') on conflict do nothing;
insert into metodosdepago (metododepagoid, clavemetodopago, descripcion) values
 ('d0000000-0000-4000-8000-000000000041','PUE','Pago en una sola exhibición'),
 ('d0000000-0000-4000-8000-000000000042','PPD','Pago en parcialidades o diferido') on conflict do nothing;
insert into inquilinos (inquilinoid, tituloempresa) values
 ('7ec4074b-5ae4-48eb-b337-518750994205','Seldeza') on conflict do nothing;
