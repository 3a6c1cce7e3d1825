-- Stand-in for the access-control system's database (it is not part of this repo): only the tables,
-- sequences and iks routines that the service's SQL names, with a small seed. Loaded by start.sh.
set client_min_messages = warning;
drop schema if exists common, operator, staff, driver, atd, protocol, iks cascade;
create schema common;
create schema operator;
create schema staff;
create schema driver;
create schema atd;
create schema protocol;
create schema iks;

-- Константы и параметры системы
create table common.bconsts (name text primary key, value text);
create table common.global_params (photowidth integer);

-- Операторы
create table operator.roles (operator_role_id integer primary key, name text);
create table operator.role_privileges (operator_role_id integer, has_iks_login boolean);
create table operator.operators (operator_id serial primary key, name text, password text, is_active boolean,
  operator_role_id integer);

-- Справочники: 1 должность, 2 категория персоны, 3 кем выдан документ, 4 вид пропуска,
-- 6 подразделение, 7 организация, 14 тип ТМЦ
create table staff.dictvals (dictvalid serial primary key, attributeid integer, attributeval text, dv_parentid integer);

-- Персоны, карты, пропуска
create table staff.person (personid serial primary key, name text, firstname text, secondname text, tableno text,
  personcatid integer, postid integer, comments text, createdate timestamptz default now(), docissueorganid integer,
  docser text, docno text, docissuedate timestamp, birthdate timestamp, birthplace text, address text, phone text,
  photo bytea, addfld1 text, addfld2 text, addfld3 text, addfld4 text, addfld5 text, addfld6 text, addfld7 text,
  addfld8 text, addfld9 text, addfld10 text, addfld11 text, addfld12 text, addfld13 text, addfld14 text,
  addfld15 text, addfld16 text, addfld17 text, addfld18 text, addfld19 text, addfld20 text, depid integer);
create table staff.card (cardid serial primary key, fullcardcode text unique);
-- cardstatus: 1 выдан, 0 не выдан (карта возвращена); blocked/blockreason - блокировка
create table staff.pass (passid serial primary key, personid integer, cardid integer, passtype integer,
  startdate timestamptz, enddate timestamptz, cardstatus integer, alterdate timestamptz, createdate timestamptz,
  accesslevel integer, pincode text, passkindid integer, blocked integer default 0, blockreason text);

-- Уровни доступа и временные зоны
create table staff.acclname (accesslevel serial primary key, accesslevelname text);
create table staff.time_blocks (blockno serial primary key);
create table staff.time_zones (blockno integer, starttime text, endtime text, saturday integer, sunday integer,
  holiday integer);
create table staff.pacclev (accesslevel integer, subdeviceno integer, blockno integer);

-- Оборудование
create table driver.types (driver_type_id integer primary key, name text);
create table driver.instances (driver_instance_id integer primary key, driver_type_id integer);
create table driver.devices (device_id integer primary key, parent_device_id integer, driver_instance_id integer,
  name text, device_type_id integer, specific_params text);

-- Учёт рабочего времени и события
create table staff.control_areas (control_area_id integer primary key, name text);
-- cardid хранит идентификатор пропуска (так соединяет запрос сервиса)
create table atd.attendance (adatetime timestamptz, is_entrance integer, comments text, ctrlareid integer,
  cardid integer, personid integer);
create table protocol.messages (id serial primary key, date_time timestamptz, message_text text,
  message_code_id integer, message_type_id integer, comments text, source_device_id integer, card_id integer,
  device_type_id integer);
create table protocol.attached_images (message_id integer, image bytea);

-- Транспортные пропуска; status: 0 заявка, 1 выдан, 5 изъят
create sequence staff.sq_pass_num_car_pass;
create table staff.car_pass (cp_id serial primary key, passid integer, date_create timestamptz default now(),
  startdate timestamptz, enddate timestamptz, status integer, pass_num text, order_num integer);
create table staff.cars (cars_id serial primary key, regno text, car_model text, car_description text,
  car_photo bytea, car_year integer, car_color_str text, car_weight text, car_volume text, car_owner_str text,
  car_type_str text, ver_startdate timestamptz, rec_version integer);
create table staff.car_pass_item (cp_id integer, cars_id integer, order_num integer);

-- Пропуска на ТМЦ; status: 0 заявка, 1 выдан, 5 изъят
create sequence staff.sq_pass_num_mat_values_pass;
create table staff.mat_values_pass (vp_id serial primary key, passid integer, pass_num text, date_create timestamptz,
  date_confirm timestamptz, operno integer, to_import integer, to_export integer, status integer,
  startdate timestamptz, enddate timestamptz, org_dictvalid integer, mat_person_id integer);
create table staff.mat_value (vpc_id serial primary key, vp_id integer, dictvalid integer, valfld1 text,
  valfld2 text, valfld3 text, valfld4 text, valfld5 text, valfld6 text, valfld7 text, valfld8 text, valfld9 text,
  valfld10 text, valfld11 text, valfld12 text, valfld13 text, valfld14 text, valfld15 text, valfld16 text,
  valfld17 text, valfld18 text, valfld19 text, valfld20 text, order_num integer);

-- Справочники и оргструктура ------------------------------------------------------------------------------

-- Значение справочника по категории и имени (без учёта регистра) под заданным родителем
create function iks.dv_find(pattributeid integer, pparentid integer, pname text) returns integer
language sql stable as $$
  select dictvalid from staff.dictvals
  where attributeid = pattributeid and upper(attributeval) = upper(pname)
    and coalesce(dv_parentid, 0) = coalesce(pparentid, 0)
  order by dictvalid limit 1
$$;

-- Идентификатор по пути "A \ B \ C"; pcreate - создать недостающие уровни
create function iks.dv_path(pattributeid integer, ppath text, pparentid integer, pcreate boolean) returns integer
language plpgsql as $$
declare
  vname text;
  vid integer := pparentid;
  vfound integer;
begin
  foreach vname in array string_to_array(ppath, ' \ ') loop
    vfound := iks.dv_find(pattributeid, vid, vname);
    if vfound is null then
      if not pcreate then
        return null;
      end if;
      insert into staff.dictvals (attributeid, attributeval, dv_parentid)
      values (pattributeid, vname, vid) returning dictvalid into vfound;
    end if;
    vid := vfound;
  end loop;
  return vid;
end $$;

create function iks.check_dictval(vattributeid integer, attrval text) returns integer
language plpgsql as $$
begin
  if coalesce(trim(attrval), '') = '' then
    return null;
  end if;
  return iks.dv_path(vattributeid, attrval, null, true);
end $$;

create function iks.get_fulldvname(pattributeid integer, pdepid integer, out pfullname text,
  out pparentorgfullname text)
language sql stable as $$
  with recursive up as (
    select dictvalid, attributeid, attributeval, dv_parentid, 0 as lvl from staff.dictvals where dictvalid = pdepid
    union all
    select d.dictvalid, d.attributeid, d.attributeval, d.dv_parentid, up.lvl + 1
    from staff.dictvals d join up on d.dictvalid = up.dv_parentid
  )
  select string_agg(attributeval, ' \ ' order by lvl desc) filter (where attributeid = pattributeid),
         string_agg(attributeval, ' \ ' order by lvl desc) filter (where attributeid = 7 and pattributeid = 6)
  from up
$$;

create function iks.check_orgdep(orgname text, depname text, out dep_id integer)
language plpgsql as $$
begin
  if coalesce(trim(orgname), '') = '' then
    return;
  end if;
  dep_id := iks.dv_path(7, orgname, null, true);
  if coalesce(trim(depname), '') <> '' then
    dep_id := iks.dv_path(6, depname, dep_id, true);
  end if;
end $$;

create function iks.get_orgid(porgname text, out pdep_id integer)
language sql as $$ select iks.dv_path(7, porgname, null, false) $$;

create function iks.get_orgid_and_parent(porgname text, out pdep_id integer, out pparentid integer)
language sql as $$
  select id, case when id is null then -1 else (select dv_parentid from staff.dictvals where dictvalid = id) end
  from (select iks.dv_path(7, porgname, null, false) as id) f
$$;

create function iks.get_depid(porgname text, pdepname text, out pdep_id integer)
language sql as $$ select iks.dv_path(6, pdepname, iks.dv_path(7, porgname, null, false), false) $$;

create function iks.get_depid_and_parent(porgname text, pdepname text, out pdep_id integer, out pparentid integer)
language sql as $$
  select id, case when id is null then -1 else (select dv_parentid from staff.dictvals where dictvalid = id) end
  from (select iks.dv_path(6, pdepname, iks.dv_path(7, porgname, null, false), false) as id) f
$$;

create function iks.update_dictval(v_dictvalid integer, v_attributeid integer, v_attributeval text,
  v_dv_parentid integer) returns void
language sql as $$
  update staff.dictvals set attributeid = v_attributeid, attributeval = v_attributeval,
    dv_parentid = nullif(v_dv_parentid, 0)
  where dictvalid = v_dictvalid
$$;

-- Удаляет значение вместе с вложенными уровнями
create function iks.delete_dictval(v_dictvalid integer) returns void
language sql as $$
  with recursive down as (
    select dictvalid from staff.dictvals where dictvalid = v_dictvalid
    union all
    select d.dictvalid from staff.dictvals d join down on d.dv_parentid = down.dictvalid
  )
  delete from staff.dictvals where dictvalid in (select dictvalid from down)
$$;

-- Персоны и пропуска ---------------------------------------------------------------------------------------

-- Персона по ФИО и дате рождения (пустые части имени совпадают с пустыми)
create function iks.find_person(pname text, pfirstname text, psecondname text, pbirthdate timestamp) returns integer
language sql stable as $$
  select personid from staff.person
  where upper(coalesce(trim(name), '')) = upper(coalesce(trim(pname), ''))
    and upper(coalesce(trim(firstname), '')) = upper(coalesce(trim(pfirstname), ''))
    and upper(coalesce(trim(secondname), '')) = upper(coalesce(trim(psecondname), ''))
    and birthdate is not distinct from pbirthdate
  order by personid limit 1
$$;

-- Освобождает карту от любого пропуска; pcreatecard = 1 - заводит неизвестную карту
create function iks.set_card_free(pcardno text, out pcardid integer, out perr_out text, pcreatecard integer)
language plpgsql as $$
begin
  select cardid into pcardid from staff.card where fullcardcode = pcardno;
  if pcardid is null then
    if pcreatecard = 1 then
      insert into staff.card (fullcardcode) values (pcardno) returning cardid into pcardid;
    else
      perr_out := 'Карта ' || pcardno || ' не найдена';
    end if;
    return;
  end if;
  update staff.pass set cardid = null, cardstatus = 0, alterdate = now() where cardid = pcardid;
end $$;

-- 1 - блокирует пропуск с картой с указанной причиной, 0 - разблокирует
create function iks.msg_block_pass(pcardno text, pblockedid integer, pblockreason text, out perr_out text)
language plpgsql as $$
begin
  update staff.pass set blocked = pblockedid, blockreason = case when pblockedid = 1 then pblockreason end,
    alterdate = now()
  where cardid = (select cardid from staff.card where fullcardcode = pcardno);
  if not found then
    perr_out := 'Пропуск с картой ' || pcardno || ' не найден';
  end if;
end $$;

-- Выдаёт пропуск персоны указанного типа на карту
create function iks.issue_pass(pname text, pfirstname text, psecondname text, pbirthdate timestamp,
  ppasstype integer, pcardno text, out perr_out text)
language plpgsql as $$
declare
  vpassid integer;
  vcardid integer;
begin
  select passid into vpassid from staff.pass
  where personid = iks.find_person(pname, pfirstname, psecondname, pbirthdate) and passtype = ppasstype
  order by passid desc limit 1;
  if vpassid is null then
    perr_out := 'Пропуск персоны с таким типом не найден';
    return;
  end if;
  select pcardid into vcardid from iks.set_card_free(pcardno, 1);
  update staff.pass set cardid = vcardid, cardstatus = 1, createdate = now(), alterdate = now()
  where passid = vpassid;
end $$;

-- Перезаписывает данные персоны; фото без нового значения остаётся прежним
create function iks.recreate_person(pin_personid integer, pname text, pfirstname text, psecondname text,
  ptableno text, pbirthdate timestamp, porg text, pdep text, ppost text, ppersoncat text, pcomments text,
  paddress text, pbirthplace text, pphone text, pphoto bytea, pdocissueorgan text, pdocser text, pdocno text,
  pdocissuedate timestamp, paddfield1 text, paddfield2 text, paddfield3 text, paddfield4 text, paddfield5 text, paddfield6 text, paddfield7 text, paddfield8 text, paddfield9 text, paddfield10 text, paddfield11 text, paddfield12 text, paddfield13 text, paddfield14 text, paddfield15 text, paddfield16 text, paddfield17 text, paddfield18 text, paddfield19 text, paddfield20 text,
  out pout_personid integer, out perr_out text)
language plpgsql as $$
begin
  update staff.person set name = pname, firstname = pfirstname, secondname = psecondname, tableno = ptableno,
    birthdate = pbirthdate, depid = (select dep_id from iks.check_orgdep(porg, pdep)),
    postid = iks.check_dictval(1, ppost), personcatid = iks.check_dictval(2, ppersoncat), comments = pcomments,
    address = paddress, birthplace = pbirthplace, phone = pphone, photo = coalesce(pphoto, photo),
    docissueorganid = iks.check_dictval(3, pdocissueorgan), docser = pdocser, docno = pdocno,
    docissuedate = pdocissuedate,
    addfld1 = paddfield1,
    addfld2 = paddfield2,
    addfld3 = paddfield3,
    addfld4 = paddfield4,
    addfld5 = paddfield5,
    addfld6 = paddfield6,
    addfld7 = paddfield7,
    addfld8 = paddfield8,
    addfld9 = paddfield9,
    addfld10 = paddfield10,
    addfld11 = paddfield11,
    addfld12 = paddfield12,
    addfld13 = paddfield13,
    addfld14 = paddfield14,
    addfld15 = paddfield15,
    addfld16 = paddfield16,
    addfld17 = paddfield17,
    addfld18 = paddfield18,
    addfld19 = paddfield19,
    addfld20 = paddfield20
  where personid = pin_personid
  returning personid into pout_personid;
  if pout_personid is null then
    perr_out := 'Персона не найдена';
  end if;
end $$;

-- Создаёт или обновляет персону, её карту и пропуск. Доступ - уровень paccesslevel, либо собственный уровень
-- пропуска из точек прохода psubdevarray ("id;id;") с временной зоной pstarttime-pendtime ("1899.12.30 HH:mm:ss")
create function iks.put_pass(pname text, pfirstname text, psecondname text, ptableno text, pbirthdate timestamp,
  porg text, pdep text, ppost text, ppersoncat text, ppasscat text, pcomments text, paddress text,
  pbirthplace text, pphone text, pphoto bytea, pdocissueorgan text, pdocser text, pdocno text,
  pdocissuedate timestamp, pcardno text, ppasstype integer, pstarttime text, pendtime text, psaturday smallint,
  psunday smallint, pholiday smallint, psubdevarray text, pdatefrom timestamptz, pdateto timestamptz,
  paddfield1 text, paddfield2 text, paddfield3 text, paddfield4 text, paddfield5 text, paddfield6 text, paddfield7 text, paddfield8 text, paddfield9 text, paddfield10 text, paddfield11 text, paddfield12 text, paddfield13 text, paddfield14 text, paddfield15 text, paddfield16 text, paddfield17 text, paddfield18 text, paddfield19 text, paddfield20 text, ppincode text, paccesslevel bigint, out perr_out text)
language plpgsql as $$
declare
  vpersonid integer := iks.find_person(pname, pfirstname, psecondname, pbirthdate);
  vcardid integer;
  vpassid integer;
  vlevel integer;
  vblock integer;
begin
  if vpersonid is null then
    insert into staff.person (name) values (pname) returning personid into vpersonid;
  end if;
  perform iks.recreate_person(vpersonid, pname, pfirstname, psecondname, ptableno, pbirthdate, porg, pdep, ppost,
    ppersoncat, pcomments, paddress, pbirthplace, pphone, pphoto, pdocissueorgan, pdocser, pdocno, pdocissuedate,
    paddfield1, paddfield2, paddfield3, paddfield4, paddfield5, paddfield6, paddfield7, paddfield8, paddfield9, paddfield10, paddfield11, paddfield12, paddfield13, paddfield14, paddfield15, paddfield16, paddfield17, paddfield18, paddfield19, paddfield20);

  if coalesce(pcardno, '') <> '' then
    select cardid into vcardid from staff.card where fullcardcode = pcardno;
    if vcardid is null then
      insert into staff.card (fullcardcode) values (pcardno) returning cardid into vcardid;
    end if;
  end if;
  select passid, accesslevel into vpassid, vlevel from staff.pass
  where personid = vpersonid and cardid is not distinct from vcardid order by passid desc limit 1;

  if paccesslevel is not null then
    if not exists (select 1 from staff.acclname where accesslevel = paccesslevel) then
      perr_out := 'Уровень доступа ' || paccesslevel || ' не найден';
      return;
    end if;
    vlevel := paccesslevel;
  else
    if not exists (select 1 from staff.acclname where accesslevel = vlevel and accesslevelname like 'ИКС: %') then
      insert into staff.acclname (accesslevelname) values ('ИКС: ' || concat_ws(' ', pname, pfirstname, psecondname))
      returning accesslevel into vlevel;
    end if;
    select blockno into vblock from staff.pacclev where accesslevel = vlevel limit 1;
    delete from staff.pacclev where accesslevel = vlevel;
    delete from staff.time_zones where blockno = vblock;
    delete from staff.time_blocks where blockno = vblock;
    insert into staff.time_blocks default values returning blockno into vblock;
    insert into staff.time_zones (blockno, starttime, endtime, saturday, sunday, holiday)
    values (vblock, split_part(pstarttime, ' ', 2), split_part(pendtime, ' ', 2), psaturday, psunday, pholiday);
    insert into staff.pacclev (accesslevel, subdeviceno, blockno)
    select vlevel, d::integer, vblock from unnest(string_to_array(psubdevarray, ';')) d where d <> '';
  end if;

  if vpassid is null then
    insert into staff.pass (personid, cardid) values (vpersonid, vcardid) returning passid into vpassid;
  end if;
  update staff.pass set passtype = ppasstype, startdate = pdatefrom, enddate = pdateto,
    cardstatus = case when vcardid is null then 0 else 1 end,
    createdate = case when vcardid is null then createdate else coalesce(createdate, now()) end,
    alterdate = now(), accesslevel = vlevel, pincode = ppincode, passkindid = iks.check_dictval(4, ppasscat)
  where passid = vpassid;
end $$;

-- Транспортные пропуска и пропуска на ТМЦ -------------------------------------------------------------------

-- vcp_id = 0 - новый пропуск (его идентификатор возвращается в vcp_id), иначе обновление существующего
create function iks.insertcarpass(inout vcp_id integer, vpassid integer, vorder_num integer, vstatus integer,
  vpass_num text, vstartdate timestamptz, venddate timestamptz, out err_out text)
language plpgsql as $$
begin
  if coalesce(vcp_id, 0) = 0 then
    insert into staff.car_pass (passid, order_num, status, pass_num, startdate, enddate)
    values (vpassid, vorder_num, vstatus, vpass_num, vstartdate, venddate) returning cp_id into vcp_id;
    return;
  end if;
  update staff.car_pass set passid = vpassid, order_num = vorder_num, status = vstatus, pass_num = vpass_num,
    startdate = vstartdate, enddate = venddate
  where cp_id = vcp_id;
  if not found then
    err_out := 'ошибка: транспортный пропуск ' || vcp_id || ' не найден';
  end if;
end $$;

create function iks.insertcar(vregno text, vcar_model text, vcar_description text, vcar_year integer,
  vcar_color_str text, vcar_weight text, vcar_volume text, vcar_owner_str text, vcar_type_str text,
  vver_startdate timestamptz, vrec_version integer, vphoto bytea, inout vcars_id integer)
language sql as $$
  insert into staff.cars (regno, car_model, car_description, car_year, car_color_str, car_weight, car_volume,
    car_owner_str, car_type_str, ver_startdate, rec_version, car_photo)
  values (vregno, vcar_model, vcar_description, vcar_year, vcar_color_str, vcar_weight, vcar_volume,
    vcar_owner_str, vcar_type_str, vver_startdate, vrec_version, vphoto)
  returning cars_id
$$;

create function iks.insertcpitem(vcars_id integer, vcp_id integer, vorder_num integer) returns void
language sql as $$ insert into staff.car_pass_item (cp_id, cars_id, order_num) values (vcp_id, vcars_id, vorder_num) $$;

create function iks.change_car_pass_status(passid integer, status integer) returns void
language sql as $$ update staff.car_pass set status = $2 where cp_id = $1 $$;

-- vvp_id = 0 - новый пропуск (его идентификатор возвращается в vvp_id), иначе обновление существующего
create function iks.insertmvpass(inout vvp_id integer, voperno integer, vpassid integer, vpass_num text,
  vdate_create timestamptz, vdate_confirm timestamptz, vmat_person_id integer, vto_import integer,
  vto_export integer, vstatus integer, out err_out text)
language plpgsql as $$
begin
  if coalesce(vvp_id, 0) = 0 then
    insert into staff.mat_values_pass (operno, passid, pass_num, date_create, date_confirm, mat_person_id,
      to_import, to_export, status)
    values (voperno, vpassid, vpass_num, vdate_create, vdate_confirm, vmat_person_id, vto_import, vto_export,
      vstatus)
    returning vp_id into vvp_id;
    return;
  end if;
  update staff.mat_values_pass set operno = voperno, passid = vpassid, pass_num = vpass_num,
    date_confirm = vdate_confirm, mat_person_id = vmat_person_id, to_import = vto_import, to_export = vto_export,
    status = vstatus
  where vp_id = vvp_id;
  if not found then
    err_out := 'ошибка: пропуск на ТМЦ ' || vvp_id || ' не найден';
  end if;
end $$;

create function iks.insertmatvalue(inout vvpc_id integer, vvp_id integer, vdictvalid integer, vvalfld1 text, vvalfld2 text, vvalfld3 text, vvalfld4 text, vvalfld5 text, vvalfld6 text, vvalfld7 text, vvalfld8 text, vvalfld9 text, vvalfld10 text,
  vorder_num integer)
language sql as $$
  insert into staff.mat_value (vp_id, dictvalid, valfld1, valfld2, valfld3, valfld4, valfld5, valfld6, valfld7, valfld8, valfld9, valfld10, order_num)
  values (vvp_id, vdictvalid, vvalfld1, vvalfld2, vvalfld3, vvalfld4, vvalfld5, vvalfld6, vvalfld7, vvalfld8, vvalfld9, vvalfld10, vorder_num)
  returning vpc_id
$$;

create function iks.change_mat_values_pass_status(passid integer, status integer) returns void
language sql as $$ update staff.mat_values_pass set status = $2 where vp_id = $1 $$;

-- Начальные данные ----------------------------------------------------------------------------------------

insert into common.bconsts (name, value) values
  ('QR_PASS_FORMAT_TYPE', '0'), ('CARDACC_MIN_CODE_IDENT_LENGTH', '3'),
  ('AUTO_PASS_NUM_CPI_WITHYEAR', '0'), ('AUTO_PASS_NUM_MVP_WITHYEAR', '0');
insert into common.global_params (photowidth) values (200);

insert into operator.roles (operator_role_id, name) values (1, 'Администратор'), (2, 'Наблюдатель');
insert into operator.role_privileges (operator_role_id, has_iks_login) values (1, true), (2, false);
insert into operator.operators (name, password, is_active, operator_role_id) values ('admin', 'admin', true, 1);

insert into driver.types (driver_type_id, name) values (0, 'Система'), (2, 'Контроллеры СКУД');
insert into driver.instances (driver_instance_id, driver_type_id) values (1, 2);
insert into driver.devices (device_id, parent_device_id, driver_instance_id, name, device_type_id) values
  (1, null, 1, 'Контроллер 1', 5),
  (2, 1, 1, 'Дверь 101', 3),
  (3, 2, 1, 'Считыватель входа 101', 19),
  (4, 2, 1, 'Считыватель выхода 101', 19),
  (5, 1, 1, 'Турникет проходной', 22),
  (6, 5, 1, 'Считыватель турникета', 19);
insert into staff.control_areas (control_area_id, name) values (1, 'Главный корпус');

insert into staff.time_blocks default values;
insert into staff.time_zones (blockno, starttime, endtime, saturday, sunday, holiday) values (1, '08:00:00', '20:00:00', 0, 0, 0);
insert into staff.acclname (accesslevelname) values ('Полный доступ');
insert into staff.pacclev (accesslevel, subdeviceno, blockno) values (1, 3, 1), (1, 4, 1), (1, 6, 1);
