-- Each secured task is one bit (Privobex.Security.BuildMasterSecuredTask), so that a value the code makes of several
-- tasks names each of them: the tasks that 010_Security.sql seeds become 1, 2, 4, ... in the order of their ids, and
-- the roles that hold them follow. Rows that earlier seeds gave the other names of these tasks go.
ALTER TABLE RoleTasks DROP CONSTRAINT RoleTasks_Task_Id_fkey,
    ADD FOREIGN KEY (Task_Id) REFERENCES Tasks (Task_Id) ON DELETE CASCADE ON UPDATE CASCADE;
DELETE FROM Tasks WHERE Task_Id NOT IN (6, 25, 27, 40, 42, 46, 47, 50, 93, 96, 177, 187, 198, 204, 210, 211, 212, 249, 250, 251, 252);
UPDATE Tasks SET Task_Id = 1 << (SELECT COUNT(*) FROM Tasks t WHERE t.Task_Id < Tasks.Task_Id)::INT;
