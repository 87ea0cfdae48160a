-- Tables of the business-entity stand-in (stubs/ProjectEntities) that EvtaBex.AsyncProcessor works on.
create table if not exists async_status
(
    id   integer primary key,
    name varchar(50) not null unique
);

insert into async_status (id, name)
values (1, 'Complete'), (2, 'Error'), (3, 'Pending'), (4, 'Processing')
on conflict (id) do nothing;

create table if not exists async_machine
(
    id                     serial primary key,
    machine_name           varchar(255) not null unique,
    batch_size             integer      not null,
    active_thread_count    integer      not null,
    completed_event_count  integer      not null,
    processing_event_count integer      not null,
    start_time             timestamp    not null,
    stop_time              timestamp,
    last_update_time       timestamp    not null
);

create table if not exists async_entity
(
    id                 serial primary key,
    entity_name        varchar(255),
    entity_id          integer   not null,
    effective_date     date      not null default current_date,
    async_machine_id   integer   not null default 0,
    execution_start    timestamp,
    execution_end      timestamp,
    status_id          integer   not null default 3 references async_status (id)
);
