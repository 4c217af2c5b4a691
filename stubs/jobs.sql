-- A small job database in the RIP software's layout, for trying the collector with the stand-in
-- server: stubs/run.sh makes stubs/jobs.db from it, with jobs that ended in the last hours.
CREATE TABLE job_info (key INTEGER PRIMARY KEY, page_size_x REAL, page_size_y REAL);
CREATE TABLE job_setting (key INTEGER PRIMARY KEY, job_name TEXT, copies TEXT, print_area_x REAL, print_area_y REAL);
CREATE TABLE job_history (key INTEGER PRIMARY KEY, job_setting_key INTEGER, job_info_key INTEGER);
CREATE TABLE operation_rip_print (key INTEGER PRIMARY KEY, job_history_key INTEGER, print_start TEXT, print_end TEXT);
INSERT INTO job_info VALUES (1, 1370, 3000), (2, 1000, 2000);
INSERT INTO job_setting VALUES (1, 'Banner A', '1', 1300, 2900), (2, 'Poster B', '2', 900, 1800);
INSERT INTO job_history VALUES (1, 1, 1), (2, 2, 2);
INSERT INTO operation_rip_print VALUES
  (1, 1, datetime('now', 'localtime', '-3 hours'), datetime('now', 'localtime', '-2 hours')),
  (2, 2, datetime('now', 'localtime', '-90 minutes'), datetime('now', 'localtime', '-1 hour'));
